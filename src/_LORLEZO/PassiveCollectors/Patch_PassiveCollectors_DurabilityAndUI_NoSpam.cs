/*
 * Mod entry point plus shared helpers for passive collector blocks. InitMod applies every Harmony
 * patch in the calling assembly under one Harmony id. The helper classes read typed values from a
 * block's DynamicProperties, set a sprite name on a UI view controller by reflection, and pick a
 * localized or literal window title. They also wrap reflective get and set of properties and
 * fields with type conversion. The durability helpers use those reflective reads to decide whether
 * an item stack still has uses left, under a use-count convention or a durability convention.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace _LORLEZO.PassiveCollectors
{
    // =========================================================
    // Mod entry point
    // =========================================================
    public class PassiveCollectorsBootstrap_AllInOne : IModApi
    {
        public void InitMod(Mod mod)
        {
            // PatchAll with no arguments applies every HarmonyPatch class in the calling assembly
            // under this id.
            new Harmony("LORLEZO.passivecollectors.allinone.durability").PatchAll();
            Debug.Log("[LORLEZO] Passive Collectors: all-in-one (durability + UI, no-spam) patches applied.");
        }
    }

    // =========================================================
    // Config lookup for a block
    // =========================================================
    internal static class PC_DynProp
    {
        internal static string Str(DynamicProperties p, string key)
        {
            string s = null;
            // s starts null, so null comes back when p is null or parsing throws.
            try { p?.ParseString(key, ref s); } catch { }
            return s;
        }
        internal static bool Bool(DynamicProperties p, string key, bool def = false)
        {
            // v starts at def, so def comes back when p is null or parsing throws; Int below
            // follows the same rule.
            bool v = def;
            try { p?.ParseBool(key, ref v); } catch { }
            return v;
        }
        internal static int Int(DynamicProperties p, string key, int def = 0)
        {
            int v = def;
            try { p?.ParseInt(key, ref v); } catch { }
            return v;
        }

        // ---- Colors: support named colors ("gold"), "#RRGGBB[AA]" and 0xRRGGBBAA ----
        internal static Color? ColorProp(DynamicProperties p, string key)
        {
            // Returns null for a missing or blank value, and also when ParseColor32 throws,
            // leaving the caller to choose a fallback.
            string raw = Str(p, key);
            if (string.IsNullOrWhiteSpace(raw)) return null;

            try
            {
                var c32 = StringParsers.ParseColor32(raw); // handles names like "gold" too
                return (Color)c32;
            }
            catch
            {
                return null; // if the value is bogus, let the caller fall back
            }
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones. Example: " a, ,b " gives ["a",
        /// "b"]; a null or blank input gives an empty array.
        /// </summary>
        internal static string[] Csv(string csv) =>
            string.IsNullOrWhiteSpace(csv)
                ? Array.Empty<string>()
                : csv.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    // =========================================================
    // UI sprite helper
    // =========================================================
    internal static class PC_UI
    {
        internal static void TrySetSprite(object spriteVc, string name)
        {
            // Tries four ways in order and stops at the first that succeeds: a writable SpriteName
            // property, a writable sprite property, SetSprite(string, bool) called with true, then
            // SetSprite(string). Each failure is swallowed, and a null target or empty name does
            // nothing.
            if (spriteVc == null || string.IsNullOrEmpty(name)) return;
            var t = spriteVc.GetType();

            // 1) Prefer assigning by property on the VC
            try
            {
                var pi = t.GetProperty("SpriteName", PC_Reflect.BF);
                if (pi != null && pi.CanWrite) { pi.SetValue(spriteVc, name, null); return; }
            }
            catch { }
            try
            {
                var pi = t.GetProperty("sprite", PC_Reflect.BF);
                if (pi != null && pi.CanWrite) { pi.SetValue(spriteVc, name, null); return; }
            }
            catch { }

            // 2) If the VC has a setter method, call it (2-arg then 1-arg)
            try
            {
                var mi2 = t.GetMethod("SetSprite", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                      null, new[] { typeof(string), typeof(bool) }, null);
                if (mi2 != null) { mi2.Invoke(spriteVc, new object[] { name, true }); return; }
            }
            catch { }
            try
            {
                var mi1 = t.GetMethod("SetSprite", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                      null, new[] { typeof(string) }, null);
                if (mi1 != null) { mi1.Invoke(spriteVc, new object[] { name }); return; }
            }
            catch { }

            // 3) Do NOT touch any color fields here. Leave sprite as-is (no-op).
        }
    }

    // =========================================================
    // UI title helper
    // =========================================================
    internal static class PC_TitleUtil
    {
        internal static bool TryGetTitle(BlockValue bv, out string title)
        {
            title = null;
            // A localization key takes precedence over literal title text; false, with title left
            // null, when the block, its properties or both entries are missing.
            var props = bv.Block?.Properties;
            if (props == null) return false;

            string titleKey = PC_DynProp.Str(props, "UI_TitleKey");
            string titleText = PC_DynProp.Str(props, "UI_Title");
            if (!string.IsNullOrEmpty(titleKey)) { title = Localization.Get(titleKey, false); return true; }
            if (!string.IsNullOrEmpty(titleText)) { title = titleText; return true; }
            return false;
        }
    }

    // =========================================================
    // Reflection helpers
    // =========================================================
    internal static class PC_Reflect
    {
        /// <summary>
        /// Instance members only, public and non-public alike.
        /// </summary>
        internal const BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static PropertyInfo GetProp(Type t, string name) => t.GetProperty(name, BF);
        internal static FieldInfo GetField(Type t, string name) => t.GetField(name, BF);

        internal static object GetPropValue(object obj, string name)
        {
            // A missing, unreadable or throwing property gives null, which callers cannot tell
            // apart from a property whose value is null.
            try { var pi = GetProp(obj.GetType(), name); if (pi != null && pi.CanRead) return pi.GetValue(obj, null); } catch { }
            return null;
        }
        internal static bool SetPropValue(object obj, string name, object value)
        {
            // True only when a writable property was found and set without an exception.
            try { var pi = GetProp(obj.GetType(), name); if (pi != null && pi.CanWrite) { pi.SetValue(obj, value, null); return true; } } catch { }
            return false;
        }
        internal static object GetFieldValue(object obj, string name)
        {
            try { var fi = GetField(obj.GetType(), name); if (fi != null) return fi.GetValue(obj); } catch { }
            return null;
        }

        /// <summary>
        /// Writes the field on a boxed copy and hands it back through the ref, so a value type is
        /// changed too. Returns true only when the field was written.
        /// </summary>
        internal static bool SetFieldValueRef<T>(ref T obj, string name, object value)
        {
            // For a value type, the field is written on the box and copied back by the unboxing
            // cast. A null obj makes GetType throw, which is caught and gives false.
            try { object boxed = obj; var fi = GetField(boxed.GetType(), name); if (fi != null) { fi.SetValue(boxed, ConvertTo(value, fi.FieldType)); obj = (T)boxed; return true; } } catch { }
            return false;
        }

        /// <summary>
        /// Values already of the target type pass through unchanged. Number conversions use the
        /// invariant culture, so "2.5" becomes 2.5 as a float. Convert.ToInt32 rounds halves to
        /// even, so 2.5 becomes 2. On any conversion failure the original value is returned, and
        /// the caller's SetValue then receives it as is.
        /// </summary>
        internal static object ConvertTo(object value, Type t)
        {
            try
            {
                if (value == null) return null;
                if (t.IsInstanceOfType(value)) return value;
                if (t == typeof(int)) return Convert.ToInt32(value);
                if (t == typeof(float)) return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                if (t == typeof(double)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            }
            catch { return value; }
        }
    }

    internal static class PC_DurabilityHelpers
    {
        /// <summary>
        /// Name candidates tried in order. Up names hold a use count that grows with wear, measured
        /// against the up max. Down names hold remaining durability, measured against the down max.
        /// </summary>
        internal static readonly string[] UpNames = { "UseTimes", "useTimes", "TimesUsed" };
        internal static readonly string[] DownNames = { "Degradation", "degradation", "Durability", "durability" };
        internal static readonly string[] UpMaxNames = { "MaxUseTimes", "maxUseTimes", "MaxUses", "maxUses" };
        internal static readonly string[] DownMaxNames = { "DegradationMax", "degradationMax", "MaxDurability", "maxDurability" };

        internal static double GetNamedNumber(object obj, string[] names, double def)
        {
            // All property names are tried before any field name; the first readable member whose
            // value converts to double wins, a failed conversion moves to the next name, and def
            // comes back when none succeed.
            var t = obj.GetType();
            foreach (var n in names)
            {
                try { var pi = t.GetProperty(n, PC_Reflect.BF); if (pi != null && pi.CanRead) { var v = pi.GetValue(obj, null); return Convert.ToDouble(v, CultureInfo.InvariantCulture); } } catch { }
            }
            foreach (var n in names)
            {
                try { var fi = t.GetField(n, PC_Reflect.BF); if (fi != null) { var v = fi.GetValue(obj); return Convert.ToDouble(v, CultureInfo.InvariantCulture); } } catch { }
            }
            return def;
        }

        /// <summary>
        /// Properties are tried first with the value converted to the property's type, then fields
        /// through SetFieldValueRef, which hands the written value back through the ref. True on
        /// the first successful write.
        /// </summary>
        internal static bool SetNamedNumber(ref ItemValue iv, string[] names, double value)
        {
            var t = iv.GetType();
            foreach (var n in names)
            {
                try
                {
                    var pi = t.GetProperty(n, PC_Reflect.BF);
                    if (pi != null && pi.CanWrite) { object cast = PC_Reflect.ConvertTo(value, pi.PropertyType); pi.SetValue(iv, cast, null); return true; }
                }
                catch { }
            }
            foreach (var n in names)
            {
                if (PC_Reflect.SetFieldValueRef(ref iv, n, value)) return true;
            }
            return false;
        }

        internal static int GetMaxUp(ItemValue iv, ItemClass ic)
        {
            // The item value's own max is used only when it rounds above 0. Otherwise the first
            // readable class property, then field, is returned as is, even 0 or negative, and -1
            // means nothing was found. GetMaxDown below follows the same order.
            int v = (int)Math.Round(GetNamedNumber(iv, UpMaxNames, -1));
            if (v > 0) return v;
            // class-level
            var t = ic.GetType();
            foreach (var n in UpMaxNames)
            {
                try { var pi = t.GetProperty(n, PC_Reflect.BF); if (pi != null && pi.CanRead) return Convert.ToInt32(pi.GetValue(ic, null)); } catch { }
            }
            foreach (var n in UpMaxNames)
            {
                try { var fi = t.GetField(n, PC_Reflect.BF); if (fi != null) return Convert.ToInt32(fi.GetValue(ic)); } catch { }
            }
            return -1;
        }
        internal static int GetMaxDown(ItemValue iv, ItemClass ic)
        {
            int v = (int)Math.Round(GetNamedNumber(iv, DownMaxNames, -1));
            if (v > 0) return v;
            var t = ic.GetType();
            foreach (var n in DownMaxNames)
            {
                try { var pi = t.GetProperty(n, PC_Reflect.BF); if (pi != null && pi.CanRead) return Convert.ToInt32(pi.GetValue(ic, null)); } catch { }
            }
            foreach (var n in DownMaxNames)
            {
                try { var fi = t.GetField(n, PC_Reflect.BF); if (fi != null) return Convert.ToInt32(fi.GetValue(ic)); } catch { }
            }
            return -1;
        }

        internal static bool BreaksAfter(ItemClass ic)
        {
            // Defaults to true when the class or its properties are null or parsing throws.
            bool v = true;
            try { if (ic?.Properties != null) ic.Properties.ParseBool("DegradationBreaksAfter", ref v); } catch { }
            return v;
        }

        internal static bool IsUsableDriver(ItemStack s)
        {
            // An empty stack or an item without a class is never usable.
            if (s.IsEmpty()) return false;
            var iv = s.itemValue; var ic = iv.ItemClass; if (ic == null) return false;

            // UseTimes style first (stop-when-at-max)
            int maxUp = GetMaxUp(iv, ic);
            // With a use-count max, the item is usable while below it. Example: max 100 with 99
            // used is usable, with 100 used it is not. A max with no readable count gives false.
            if (maxUp > 0)
            {
                double cur = GetNamedNumber(iv, UpNames, double.NaN);
                if (double.IsNaN(cur)) return false;
                return cur < maxUp; // increasing uses = "worse"
            }

            // Durability style (max - current > 0)
            int maxDown = GetMaxDown(iv, ic);
            // With a durability max, the item is usable while any durability remains. Example: max
            // 500 with 0 left is not usable. A max with no readable current value gives false.
            if (maxDown > 0)
            {
                double cur = GetNamedNumber(iv, DownNames, double.NaN);
                if (double.IsNaN(cur)) return false;
                return cur > 0; // we won’t consume if already at 0
            }

            // If we can't detect it, do not block.
            return true;
        }
    }
}
