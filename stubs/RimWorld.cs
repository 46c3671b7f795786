// Stand-in for the game's RimWorld namespace: the gene extractor, genepacks, gene banks and
// xenogerm extraction. Harmony patches the marked methods by name, so they are never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;

namespace RimWorld
{
    public class Building_GeneExtractor : Building
    {
        private const int ExtractionTicks = 30000;
        private const int GenesPerPack = 3;

        private int ticksRemaining;
        private Pawn containedPawn;

        public Pawn ContainedPawn => containedPawn;

        /// <summary>The timer as the game's inspect pane shows it.</summary>
        public int TicksRemaining => ticksRemaining;

        /// <summary>Refuses a pawn while another one is inside.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryAcceptPawn(Pawn pawn)
        {
            if (containedPawn != null)
            {
                return;
            }
            containedPawn = pawn;
            ticksRemaining = ExtractionTicks;
        }

        public void Tick()
        {
            if (containedPawn != null && --ticksRemaining <= 0)
            {
                Finish();
            }
        }

        /// <summary>
        /// Packs a few of the pawn's active genes without archite cost, drawn at random, into a new
        /// genepack on the map, starts the pawn's xenogerm regrowth and lets the pawn out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Finish()
        {
            Pawn pawn = containedPawn;
            List<GeneDef> pool = pawn.genes.GenesListForReading.Where(gene => gene.Active && gene.def.biostatArc <= 0).Select(gene => gene.def).Distinct().ToList();
            List<GeneDef> genes = new List<GeneDef>();
            while (genes.Count < GenesPerPack && pool.Count > 0)
            {
                GeneDef gene = pool.RandomElement();
                pool.Remove(gene);
                genes.Add(gene);
            }

            if (genes.Count > 0)
            {
                Genepack genepack = new Genepack();
                genepack.Initialize(genes);
                GenSpawn.Spawn(genepack, Map);
            }
            GeneUtility.ExtractXenogerm(pawn, GeneUtility.BaseRegrowthTicks);
            containedPawn = null;
        }
    }

    public class Genepack : ThingWithComps
    {
        public GeneSet GeneSet { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(List<GeneDef> genes)
        {
            GeneSet = new GeneSet();
            GeneSet.GenesListForReading.AddRange(genes);
        }
    }

    /// <summary>The comp of a gene bank.</summary>
    public class CompGenepackContainer : ThingComp
    {
        public readonly List<Genepack> ContainedGenepacks = new List<Genepack>();
    }

    public static class GeneUtility
    {
        internal const int BaseRegrowthTicks = 600000;
        private const int BaseLossShockTicks = 60000;

        /// <summary>
        /// Starts regrowth for the given duration (the base one when it is zero or less) and adds
        /// the loss shock with its base duration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ExtractXenogerm(Pawn pawn, int overrideDurationTicks = -1)
        {
            AddHediff(pawn, HediffDefOf.XenogermReplicating, overrideDurationTicks > 0 ? overrideDurationTicks : BaseRegrowthTicks);
            AddHediff(pawn, HediffDefOf.XenogermLossShock, BaseLossShockTicks);
        }

        private static void AddHediff(Pawn pawn, HediffDef def, int ticks)
        {
            Hediff hediff = new Hediff { def = def };
            hediff.comps.Add(new HediffComp_Disappears { ticksToDisappear = ticks });
            pawn.health.hediffSet.hediffs.Add(hediff);
        }
    }

    public static class HediffDefOf
    {
        public static readonly HediffDef XenogermReplicating = new HediffDef { defName = "XenogermReplicating" };
        public static readonly HediffDef XenogermLossShock = new HediffDef { defName = "XenogermLossShock" };
    }
}
