/*
 * Replaces the title of collector windows with a block-configured title from PC_TitleUtil. One
 * postfix sets the window group's looting header when a tile entity is bound. The other rewrites
 * the left window's lootName label on open, clearing its text key and then setting its text
 * through whichever property or SetText method the view type exposes. Each step ignores its own
 * failure.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(XUiC_DewCollectorWindowGroup), "SetTileEntity")]
	internal static class Patch_LORLEZO_Title_GroupHeader
	{
		private static void Postfix(XUiC_DewCollectorWindowGroup __instance, TileEntityDewCollector _te)
		{
			try
			{
				if (__instance == null || _te == null)
					return;

				// Without a configured title, the stock header stays.
				if (PC_TitleUtil.TryGetTitle(_te.blockValue, out string title))
				{
					__instance.lootingHeader = title;
					__instance.nonPagingHeaderWindow?.SetHeader(title);
				}
			}
			catch
			{
			}
		}
	}

	[HarmonyPatch(typeof(XUiC_DewCollectorWindow), "OnOpen")]
	internal static class Patch_LORLEZO_Title_LeftTab
	{
		private static void Postfix(XUiC_DewCollectorWindow __instance)
		{
			try
			{
				if (__instance?.te == null)
					return;

				if (!PC_TitleUtil.TryGetTitle(__instance.te.blockValue, out string title))
					return;

				XUiController ctrl = __instance.GetChildById("lootName");
				XUiView view = ctrl?.ViewComponent;

				if (view == null)
					return;

				Type t = view.GetType();

				PropertyInfo pTextKey = t.GetProperty("TextKey", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? t.GetProperty("text_key", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				PropertyInfo pText = t.GetProperty("Text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ?? t.GetProperty("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

				try
				{
					// The text key is cleared before the text is set. Each setter has its own
					// guard, so one failing does not stop the others.
					if (pTextKey != null && pTextKey.CanWrite)
						pTextKey.SetValue(view, null, null);
				}
				catch
				{
				}

				try
				{
					if (pText != null && pText.CanWrite)
						pText.SetValue(view, title, null);
				}
				catch
				{
				}

				try
				{
					// SetText is also invoked when present, so the title is applied through both
					// the property and the method.
					MethodInfo mSet = t.GetMethod("SetText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);

					if (mSet != null)
						mSet.Invoke(view, new object[] { title });
				}
				catch
				{
				}

				// Bindings are refreshed and the children marked dirty after the label change.
				__instance.RefreshBindings(false);
				__instance.windowGroup?.Controller?.SetAllChildrenDirty(false);
			}
			catch
			{
			}
		}
	}
}
