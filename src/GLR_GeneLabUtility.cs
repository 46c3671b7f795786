/*
 * Patches the gene extractor so that extraction time shrinks by a combined speed factor when a
 * pawn is accepted. Finishing an extraction can also rescale xenogerm regrowth, reset loss shock
 * and swap the genepack's genes for ones the colony lacks. Each change applies only to extractor
 * defs that carry GLR_GeneExtractorExtension. The Finish prefix stores extractor, pawn and
 * extension in the static GLR_ExtractionContext, and the ExtractXenogerm and Genepack.Initialize
 * patches act only while that context is set. The Finish postfix and finalizer clear it again.
 * Private extractor members are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;

namespace GeneLabRebalance
{
    /// <summary>
    /// Per-def tuning read from the extractor's def; the two factors multiply with the global
    /// settings, and -1 in the tick fields means unset.
    /// </summary>
    public class GLR_GeneExtractorExtension : DefModExtension
    {
        public float extractionSpeedFactor = 1f;
        public float regrowthDurationFactor = 1f;
        /// <summary>
        /// A positive value replaces the original regrowth duration before the regrowth factor is
        /// applied; zero or less keeps the original.
        /// </summary>
        public int regrowthDurationTicks = -1;
        /// <summary>
        /// A positive value overwrites the loss shock's remaining duration after extraction; zero
        /// or less leaves the shock untouched.
        /// </summary>
        public int lossShockTicks = -1;
        /// <summary>
        /// Takes effect only when the global prioritisation setting is also on.
        /// </summary>
        public bool prioritizeUnownedGenes = false;
    }

    /// <summary>
    /// Holds the finishing extractor, pawn and extension in static fields, because the
    /// ExtractXenogerm and Genepack.Initialize patches receive no extractor of their own.
    /// </summary>
    internal static class GLR_ExtractionContext
    {
        public static Building_GeneExtractor extractor;
        public static Pawn pawn;
        public static GLR_GeneExtractorExtension extension;

        public static void Clear()
        {
            extractor = null;
            pawn = null;
            extension = null;
        }
    }

    internal static class GLR_GeneLabUtility
    {
        /// <summary>
        /// If a lookup yields null, the accessors below return 0 or null, or do nothing, instead of
        /// throwing.
        /// </summary>
        private static readonly FieldInfo TicksRemainingField = AccessTools.Field(typeof(Building_GeneExtractor), "ticksRemaining");
        private static readonly PropertyInfo ContainedPawnProperty = AccessTools.Property(typeof(Building_GeneExtractor), "ContainedPawn");

        public static bool TryGetExtension(Building_GeneExtractor extractor, out GLR_GeneExtractorExtension extension)
        {
            extension = null;
            if (extractor == null || extractor.def == null)
            {
                return false;
            }

            extension = extractor.def.GetModExtension<GLR_GeneExtractorExtension>();
            return extension != null;
        }

        public static Pawn GetContainedPawn(Building_GeneExtractor extractor)
        {
            if (extractor == null || ContainedPawnProperty == null)
            {
                return null;
            }

            return ContainedPawnProperty.GetValue(extractor, null) as Pawn;
        }

        public static int GetTicksRemaining(Building_GeneExtractor extractor)
        {
            if (extractor == null || TicksRemainingField == null)
            {
                return 0;
            }

            return (int)TicksRemainingField.GetValue(extractor);
        }

        public static void SetTicksRemaining(Building_GeneExtractor extractor, int ticks)
        {
            if (extractor != null && TicksRemainingField != null)
            {
                TicksRemainingField.SetValue(extractor, ticks);
            }
        }

        /// <summary>
        /// Example: setting 1.25 times extension 2 gives 2.5. The 0.01 floor keeps the divisor in
        /// the accept patch positive, so a zero extension factor cannot divide by zero.
        /// </summary>
        public static float EffectiveSpeedFactor(GLR_GeneExtractorExtension extension)
        {
            // 1.25 matches the settings default for the time before Settings is assigned.
            float settingFactor = GLR_Mod.Settings != null ? GLR_Mod.Settings.extractionSpeedMultiplier : 1.25f;
            float extensionFactor = extension != null ? extension.extractionSpeedFactor : 1f;
            return Mathf.Max(0.01f, settingFactor * extensionFactor);
        }

        public static float EffectiveRegrowthFactor(GLR_GeneExtractorExtension extension)
        {
            float settingFactor = GLR_Mod.Settings != null ? GLR_Mod.Settings.regrowthDurationMultiplier : 1f;
            float extensionFactor = extension != null ? extension.regrowthDurationFactor : 1f;
            // Example: 0.5 times 0.2 gives 0.1 and is kept, while 1.5 times 4 gives 6 and is
            // clamped to 3.
            return Mathf.Clamp(settingFactor * extensionFactor, 0.05f, 3f);
        }

        /// <summary>
        /// Example: an original 600000 ticks at a combined factor of 0.5 gives 300000. With
        /// regrowthDurationTicks 100000 the original is ignored and the result is 50000. The floor
        /// of 1 keeps the duration positive.
        /// </summary>
        public static int EffectiveRegrowthTicks(GLR_GeneExtractorExtension extension, int originalTicks)
        {
            if (extension != null && extension.regrowthDurationTicks > 0)
            {
                return Mathf.Max(1, Mathf.RoundToInt(extension.regrowthDurationTicks * EffectiveRegrowthFactor(extension)));
            }

            return Mathf.Max(1, Mathf.RoundToInt(originalTicks * EffectiveRegrowthFactor(extension)));
        }

        /// <summary>
        /// Changes only the first XenogermLossShock hediff, and only when it has a disappears comp.
        /// It sets the remaining ticks outright, so the shock can end up longer or shorter than
        /// before.
        /// </summary>
        public static void AdjustLossShock(Pawn pawn, GLR_GeneExtractorExtension extension)
        {
            if (pawn == null || extension == null || extension.lossShockTicks <= 0)
            {
                return;
            }

            Hediff shock = pawn.health != null && pawn.health.hediffSet != null
                ? pawn.health.hediffSet.GetFirstHediffOfDef(HediffDefOf.XenogermLossShock)
                : null;

            if (shock == null)
            {
                return;
            }

            HediffComp_Disappears disappears = shock.TryGetComp<HediffComp_Disappears>();
            if (disappears != null)
            {
                disappears.ticksToDisappear = extension.lossShockTicks;
                DebugLog($"Adjusted gene loss shock to {extension.lossShockTicks} ticks.");
            }
        }

        /// <summary>
        /// A null Settings counts as enabled, so the extension flag alone decides before settings
        /// exist.
        /// </summary>
        public static bool ShouldPrioritizeUnowned(GLR_GeneExtractorExtension extension)
        {
            return extension != null
                && extension.prioritizeUnownedGenes
                && (GLR_Mod.Settings == null || GLR_Mod.Settings.prioritizeUnownedGenes);
        }

        /// <summary>
        /// Collects distinct active genes with no archite cost, then fills up to desiredCount first
        /// from genes found in no stored genepack and then from all of them. Example: 3 wanted,
        /// extractable A, B, C and D, with only D unowned, gives D plus two random picks from A, B
        /// and C. The result can be shorter than desiredCount, and null means the caller keeps its
        /// own list.
        /// </summary>
        public static List<GeneDef> ChoosePrioritizedGenes(Pawn pawn, int desiredCount)
        {
            if (pawn == null || pawn.genes == null || desiredCount <= 0)
            {
                return null;
            }

            List<GeneDef> extractable = new List<GeneDef>();
            List<Gene> genes = pawn.genes.GenesListForReading;
            for (int i = 0; i < genes.Count; i++)
            {
                Gene gene = genes[i];
                if (gene == null || gene.def == null || !gene.Active || gene.def.biostatArc > 0)
                {
                    continue;
                }

                // The same def may appear on more than one gene, so duplicates are dropped here.
                if (!extractable.Contains(gene.def))
                {
                    extractable.Add(gene.def);
                }
            }

            if (extractable.Count == 0)
            {
                return null;
            }

            HashSet<GeneDef> ownedGenes = GetOwnedGenepackGenes();
            List<GeneDef> result = new List<GeneDef>();

            AddRandomGenes(result, extractable.Where(gene => !ownedGenes.Contains(gene)).ToList(), desiredCount);
            // The second pass tops up from the whole pool; AddRandomGenes skips genes already
            // chosen, so none repeat.
            AddRandomGenes(result, extractable, desiredCount);

            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Draws without replacement until result reaches desiredCount or the pool runs out, and
        /// returns at once if result is already full.
        /// </summary>
        private static void AddRandomGenes(List<GeneDef> result, List<GeneDef> pool, int desiredCount)
        {
            while (result.Count < desiredCount)
            {
                List<GeneDef> options = pool.Where(gene => !result.Contains(gene)).ToList();
                if (options.Count == 0)
                {
                    return;
                }

                result.Add(options.RandomElement());
            }
        }

        /// <summary>
        /// Scans every thing on every loaded map, taking loose genepacks as well as genepacks held
        /// in a CompGenepackContainer.
        /// </summary>
        private static HashSet<GeneDef> GetOwnedGenepackGenes()
        {
            HashSet<GeneDef> genes = new HashSet<GeneDef>();
            List<Map> maps = Find.Maps;
            for (int mapIndex = 0; mapIndex < maps.Count; mapIndex++)
            {
                List<Thing> things = maps[mapIndex].listerThings.AllThings;
                for (int thingIndex = 0; thingIndex < things.Count; thingIndex++)
                {
                    Thing thing = things[thingIndex];

                    AddGenesFromGenepack(thing as Genepack, genes);

                    if (!(thing is ThingWithComps thingWithComps))
                    {
                        continue;
                    }

                    CompGenepackContainer container = thingWithComps.TryGetComp<CompGenepackContainer>();
                    if (container == null)
                    {
                        continue;
                    }

                    List<Genepack> packs = container.ContainedGenepacks;
                    for (int packIndex = 0; packIndex < packs.Count; packIndex++)
                    {
                        AddGenesFromGenepack(packs[packIndex], genes);
                    }
                }
            }

            return genes;
        }

        private static void AddGenesFromGenepack(Genepack genepack, HashSet<GeneDef> genes)
        {
            if (genepack == null || genepack.GeneSet == null)
            {
                return;
            }

            List<GeneDef> genepackGenes = genepack.GeneSet.GenesListForReading;
            for (int i = 0; i < genepackGenes.Count; i++)
            {
                GeneDef gene = genepackGenes[i];
                if (gene != null)
                {
                    genes.Add(gene);
                }
            }
        }

        public static void DebugLog(string message)
        {
            if (GLR_Mod.Settings != null && GLR_Mod.Settings.debugLogging)
            {
                Log.Message("[Gene Lab Rebalance] " + message);
            }
        }
    }

    /// <summary>
    /// Runs after the original method has set the timer, and checks that the pawn was actually
    /// contained, so a rejected pawn changes nothing. Example: 30000 ticks at factor 1.25 become
    /// 24000.
    /// </summary>
    [HarmonyPatch(typeof(Building_GeneExtractor), "TryAcceptPawn")]
    internal static class GLR_BuildingGeneExtractor_TryAcceptPawn_Patch
    {
        public static void Postfix(Building_GeneExtractor __instance, Pawn pawn)
        {
            if (!GLR_GeneLabUtility.TryGetExtension(__instance, out GLR_GeneExtractorExtension extension))
            {
                return;
            }

            if (pawn == null || GLR_GeneLabUtility.GetContainedPawn(__instance) != pawn)
            {
                return;
            }

            int original = GLR_GeneLabUtility.GetTicksRemaining(__instance);
            // A timer of zero or less leaves nothing to scale.
            if (original <= 0)
            {
                return;
            }

            int adjusted = Mathf.Max(1, Mathf.RoundToInt(original / GLR_GeneLabUtility.EffectiveSpeedFactor(extension)));
            GLR_GeneLabUtility.SetTicksRemaining(__instance, adjusted);
            GLR_GeneLabUtility.DebugLog($"Adjusted extraction ticks from {original} to {adjusted} for {__instance.def.defName}.");
        }
    }

    [HarmonyPatch(typeof(Building_GeneExtractor), "Finish")]
    internal static class GLR_BuildingGeneExtractor_Finish_Patch
    {
        /// <summary>
        /// Clearing first means a context from an earlier call cannot survive when this extractor
        /// has no extension or no pawn.
        /// </summary>
        public static void Prefix(Building_GeneExtractor __instance)
        {
            GLR_ExtractionContext.Clear();
            if (!GLR_GeneLabUtility.TryGetExtension(__instance, out GLR_GeneExtractorExtension extension))
            {
                return;
            }

            Pawn pawn = GLR_GeneLabUtility.GetContainedPawn(__instance);
            if (pawn == null)
            {
                return;
            }

            GLR_ExtractionContext.extractor = __instance;
            GLR_ExtractionContext.pawn = pawn;
            GLR_ExtractionContext.extension = extension;
        }

        public static void Postfix()
        {
            GLR_ExtractionContext.Clear();
        }

        /// <summary>
        /// Runs even if Finish throws, so the static context cannot keep pointing at this pawn;
        /// returning the exception unchanged lets it propagate.
        /// </summary>
        public static Exception Finalizer(Exception __exception)
        {
            GLR_ExtractionContext.Clear();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GeneUtility), nameof(GeneUtility.ExtractXenogerm))]
    internal static class GLR_GeneUtility_ExtractXenogerm_Patch
    {
        /// <summary>
        /// The ref parameter lets the regrowth duration be replaced before the original method uses
        /// it; values of zero or less are left as passed.
        /// </summary>
        public static void Prefix(Pawn pawn, ref int overrideDurationTicks)
        {
            if (pawn == null || GLR_ExtractionContext.pawn != pawn || GLR_ExtractionContext.extension == null || overrideDurationTicks <= 0)
            {
                return;
            }

            int original = overrideDurationTicks;
            overrideDurationTicks = GLR_GeneLabUtility.EffectiveRegrowthTicks(GLR_ExtractionContext.extension, overrideDurationTicks);
            GLR_GeneLabUtility.DebugLog($"Adjusted gene regrowth ticks from {original} to {overrideDurationTicks}.");
        }

        /// <summary>
        /// Runs after extraction, so any loss shock it added can be reset.
        /// </summary>
        public static void Postfix(Pawn pawn)
        {
            if (pawn == null || GLR_ExtractionContext.pawn != pawn || GLR_ExtractionContext.extension == null)
            {
                return;
            }

            GLR_GeneLabUtility.AdjustLossShock(pawn, GLR_ExtractionContext.extension);
        }
    }

    [HarmonyPatch(typeof(Genepack), nameof(Genepack.Initialize))]
    internal static class GLR_Genepack_Initialize_Patch
    {
        /// <summary>
        /// Swaps the incoming gene list for a prioritised one of the same requested count; if no
        /// prioritised selection is possible, the original list stays.
        /// </summary>
        public static void Prefix(ref List<GeneDef> genes)
        {
            if (!GLR_GeneLabUtility.ShouldPrioritizeUnowned(GLR_ExtractionContext.extension)
                || GLR_ExtractionContext.pawn == null
                || genes == null
                || genes.Count == 0)
            {
                return;
            }

            List<GeneDef> prioritized = GLR_GeneLabUtility.ChoosePrioritizedGenes(GLR_ExtractionContext.pawn, genes.Count);
            if (prioritized == null || prioritized.Count == 0)
            {
                return;
            }

            genes = prioritized;
            GLR_GeneLabUtility.DebugLog($"Precision extractor selected {genes.Count} prioritized genes.");
        }
    }
}
