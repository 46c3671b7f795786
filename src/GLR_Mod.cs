/*
 * Loads saved settings when the mod is constructed, clamps them and applies every Harmony patch in
 * the assembly. It then draws a settings page whose two sliders and two checkboxes write straight
 * into the shared static settings object. Other code reads multipliers and flags from that object,
 * so its values are clamped after loading, before each redraw and after each edit, into the ranges
 * the sliders offer.
 */
using HarmonyLib;
using UnityEngine;
using Verse;

namespace GeneLabRebalance
{
    public class GLR_Mod : Mod
    {
        /// <summary>
        /// Set in the constructor; the utility readers fall back to default values while it is
        /// still null.
        /// </summary>
        public static GLR_Settings Settings;

        public GLR_Mod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<GLR_Settings>();
            // Clamps loaded values before any patch reads them, so a saved speed of 5 becomes 3.
            Settings.Normalize();

            Harmony harmony = new Harmony("codex.genelabrebalance");
            harmony.PatchAll();
        }

        public override string SettingsCategory()
        {
            return "GLR_ModName".Translate();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Listing_Standard listingStandard = new Listing_Standard();
            listingStandard.Begin(inRect);
            Settings.Normalize();

            listingStandard.Label("GLR_SettingsHint".Translate());
            listingStandard.Gap();

            // The 0% format shows 1.25 as 125%.
            listingStandard.Label("GLR_ExtractionSpeedMultiplier".Translate(Settings.extractionSpeedMultiplier.ToString("0%")));
            Settings.extractionSpeedMultiplier = listingStandard.Slider(Settings.extractionSpeedMultiplier, 0.5f, 3f);

            listingStandard.Label("GLR_RegrowthDurationMultiplier".Translate(Settings.regrowthDurationMultiplier.ToString("0%")));
            Settings.regrowthDurationMultiplier = listingStandard.Slider(Settings.regrowthDurationMultiplier, 0.25f, 1.5f);

            listingStandard.CheckboxLabeled(
                "GLR_PrioritizeUnownedGenes".Translate(),
                ref Settings.prioritizeUnownedGenes,
                "GLR_PrioritizeUnownedGenesDesc".Translate());

            listingStandard.CheckboxLabeled("GLR_DebugLogging".Translate(), ref Settings.debugLogging);

            // Clamps once more so the stored values stay inside the ranges after the edits above.
            Settings.Normalize();
            listingStandard.End();
        }
    }

    public class GLR_Settings : ModSettings
    {
        public float extractionSpeedMultiplier = 1.25f;
        public float regrowthDurationMultiplier = 1f;
        public bool prioritizeUnownedGenes = true;
        public bool debugLogging = false;

        public override void ExposeData()
        {
            Scribe_Values.Look(ref extractionSpeedMultiplier, "extractionSpeedMultiplier", 1.25f);
            Scribe_Values.Look(ref regrowthDurationMultiplier, "regrowthDurationMultiplier", 1f);
            Scribe_Values.Look(ref prioritizeUnownedGenes, "prioritizeUnownedGenes", true);
            Scribe_Values.Look(ref debugLogging, "debugLogging", false);
            Normalize();
        }

        /// <summary>
        /// Uses the same bounds as the sliders: speed 0.5 to 3, regrowth 0.25 to 1.5; the flags
        /// need no check.
        /// </summary>
        public void Normalize()
        {
            extractionSpeedMultiplier = Mathf.Clamp(extractionSpeedMultiplier, 0.5f, 3f);
            regrowthDurationMultiplier = Mathf.Clamp(regrowthDurationMultiplier, 0.25f, 1.5f);
        }
    }
}
