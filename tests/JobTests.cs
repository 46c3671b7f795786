// One test a job of shared/jobs.md, through the mod as the game joins it, then the rules the jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static RimWorld.HediffDefOf;

namespace GeneLabRebalance.Tests
{
    /// <summary>The game's part: loads the repository's mod folder, then the mod once, over saved settings out of range.</summary>
    internal static class Game
    {
        public static readonly ModContentPack Content;
        public static readonly GLR_Mod Mod;
        /// <summary>
        /// Taken right after the constructor and before any test's constructor resets the static
        /// settings, so the load test sees what the saved file produced.
        /// </summary>
        public static readonly (float, float) Loaded;

        static Game()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binary's folder to the first folder holding About/About.xml;
            // if none has one, GetDirectoryName ends in null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root);
            }
            Content = new ModContentPack(root);
            // A fresh temporary folder, so no settings file from an earlier run is read.
            Scribe.ConfigFolder = Directory.CreateTempSubdirectory().FullName;
            // The name must match Mod.SettingsPath, Mod_{PackageId}_{type name}, so the About.xml
            // packageId must be codex.genelabrebalance; 5 and 0.1 lie outside the ranges the mod
            // keeps.
            File.WriteAllText(Path.Combine(Scribe.ConfigFolder, "Mod_codex.genelabrebalance_GLR_Mod.xml"),
                "<SettingsBlock><extractionSpeedMultiplier>5</extractionSpeedMultiplier><regrowthDurationMultiplier>0.1</regrowthDurationMultiplier></SettingsBlock>");
            // Runs before the mod is built so the Keyed strings and the patched GeneExtractor def
            // are in place.
            LoadedModManager.LoadMod(Content);
            Mod = new GLR_Mod(Content);
            Loaded = (GLR_Mod.Settings.extractionSpeedMultiplier, GLR_Mod.Settings.regrowthDurationMultiplier);
        }
    }

    namespace NextStart
    {
        /// <summary>The game's next start reading the settings file, without patching again.</summary>
        public class GLR_Mod : Mod
        {
            /// <summary>
            /// Same type name as the mod, so GetType().Name points at the same settings file, but
            /// this constructor only stores the content pack.
            /// </summary>
            public GLR_Mod(ModContentPack content) : base(content)
            {
            }
        }
    }

    /// <summary>The settings and the Finish context are static; xunit runs the tests of one class one at a time.</summary>
    public class JobTests
    {
        /// <summary>
        /// Static, so one name gives one def across all tests; the archite mark is set only when a
        /// name is first made, so a later plain E reuses an archite E.
        /// </summary>
        private static readonly Dictionary<string, GeneDef> geneDefs = new Dictionary<string, GeneDef>();
        private readonly StringWriter output = new StringWriter();
        private readonly Map map = new Map();

        public JobTests()
        {
            Assert.NotNull(Game.Mod);
            GLR_Settings settings = GLR_Mod.Settings;
            // These are the values a missing settings file gives, as the save-and-load test
            // checks; they are reset here because tests change the static settings.
            settings.extractionSpeedMultiplier = 1.25f;
            settings.regrowthDurationMultiplier = 1f;
            settings.prioritizeUnownedGenes = true;
            settings.debugLogging = false;
            // Clears maps left by earlier tests, such as the second map holding a gene bank.
            Find.Maps.Clear();
            Find.Maps.Add(map);
            Console.SetOut(output);
        }

        [Fact]
        public void ModLoad_ClampsSavedSettingsAndAppliesEveryPatch()
        {
            // The saved 5 comes back clamped to 3, and 0.1 to 0.25.
            Assert.Equal((3f, 0.25f), Game.Loaded);
            Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void SettingsPage_TranslatedLabelsAndClampedControls()
        {
            Assert.Equal("Gene Lab Rebalance", Game.Mod.SettingsCategory());
            Listing_Standard.QueuedSliders[1] = 0.1f;
            Listing_Standard.QueuedSliders[2] = 9f;
            Listing_Standard.QueuedToggles.Add(1);
            Listing_Standard.QueuedToggles.Add(2);
            Game.Mod.DoSettingsWindowContents(new Rect());

            // Slider 1 is the speed, queued 0.1 and clamped to 0.5; slider 2 is regrowth, queued 9
            // and clamped to 1.5; each toggle flips its value, prioritize true to false and debug
            // false to true.
            Assert.Equal((0.5f, 1.5f, false, true), Values(GLR_Mod.Settings));
            string page = output.ToString();
            Assert.Contains("Prioritize unowned genes [off] - New genepacks take", page);
            // Translate returns an unknown key unchanged, so a GLR_ prefix on the page would show
            // a key with no Keyed string.
            Assert.DoesNotContain("GLR_", page);
        }

        [Fact]
        public void SettingsSaveAndLoad_NextStartReadsThemBackAndNoFileGivesDefaults()
        {
            GLR_Mod.Settings.extractionSpeedMultiplier = 2f;
            GLR_Mod.Settings.regrowthDurationMultiplier = 0.5f;
            GLR_Mod.Settings.prioritizeUnownedGenes = false;
            GLR_Mod.Settings.debugLogging = true;
            Game.Mod.WriteSettings();

            // A new mod instance holds no settings yet, so GetSettings reads the file
            // WriteSettings has just saved.
            Assert.Equal((2f, 0.5f, false, true), Values(new NextStart.GLR_Mod(Game.Content).GetSettings<GLR_Settings>()));

            Scribe.ConfigFolder = Directory.CreateTempSubdirectory().FullName;
            // The empty folder has no file, so every Look gives its default.
            Assert.Equal((1.25f, 1f, true, false), Values(new NextStart.GLR_Mod(Game.Content).GetSettings<GLR_Settings>()));
        }

        [Fact]
        public void FasterExtraction_ShortensTimerAndARefusedPawnChangesNothing()
        {
            Building_GeneExtractor extractor = Extractor();
            Pawn first = MakePawn("A");
            extractor.TryAcceptPawn(first);
            // The 30000 base ticks divided by the constructor's 1.25 multiplier.
            Assert.Equal(24000, extractor.TicksRemaining);

            extractor.Tick();
            extractor.TryAcceptPawn(MakePawn("B"));
            Assert.Same(first, extractor.ContainedPawn);
            // The refused pawn leaves both pawn and timer as they were, one tick after 24000.
            Assert.Equal(23999, extractor.TicksRemaining);
        }

        [Fact]
        public void RegrowthRescale_ScalesTheDurationAndTheTicksOverrideReplacesItFirst()
        {
            GLR_Mod.Settings.regrowthDurationMultiplier = 0.5f;
            Assert.Equal(300000, TicksLeft(XenogermReplicating));
            // The extension's 100000 replaces the base 600000 before the 0.5 multiplier is
            // applied, giving 50000.
            Assert.Equal(50000, TicksLeft(XenogermReplicating, Tuned(new GLR_GeneExtractorExtension { regrowthDurationTicks = 100000 })));
        }

        [Fact]
        public void LossShockReset_SetsTheTicksOnlyWhenTheExtensionGivesThem()
        {
            Assert.Equal(1234, TicksLeft(XenogermLossShock, Tuned(new GLR_GeneExtractorExtension { lossShockTicks = 1234 })));
            // The patched GeneExtractor def gives no loss shock ticks, so the base 60000 stays.
            Assert.Equal(60000, TicksLeft(XenogermLossShock));
        }

        [Fact]
        public void UnownedGenesFirst_TakesGenesNoPackOrBankHoldsThenTopsUp()
        {
            Map other = new Map();
            Find.Maps.Add(other);
            ThingWithComps bank = new ThingWithComps();
            CompGenepackContainer container = new CompGenepackContainer();
            container.ContainedGenepacks.Add(Pack("A B I K L M"));
            bank.comps.Add(container);
            GenSpawn.Spawn(bank, other);
            // Pack A B I K L M sits in a bank on another map and N P Q R S T lies loose on the
            // extractor's map, so C, D and G are the pawn's only genes that neither holds.
            GenSpawn.Spawn(Pack("N P Q R S T"), map);

            List<string> genes = Extract(Extractor(), MakePawn("A B I K L M N P Q R S T C D G"));
            Assert.Equal(new[] { "C", "D", "G" }, genes.OrderBy(gene => gene));

            // Archite E and inactive F are the only unowned genes, but never chosen.
            genes = Extract(Extractor(), MakePawn("A B C E! F~"));
            // The first extraction spawned a genepack holding C D G, so A, B and C are all held
            // now and the pick is topped up from held genes.
            Assert.Equal(new[] { "A", "B", "C" }, genes.OrderBy(gene => gene));

            genes = Extract(Extractor(), MakePawn("A B C D H"));
            Assert.Equal(3, genes.Distinct().Count());
            // H is the one gene not yet held; the other two places are filled at random, so only
            // the count and H are checked.
            Assert.Contains("H", genes);
        }

        [Fact]
        public void UnownedGenesFirst_EitherFlagOffLeavesTheExtractorsOwnPick()
        {
            GLR_Mod.Settings.debugLogging = true;
            GLR_Mod.Settings.prioritizeUnownedGenes = false;
            Extract(Extractor(), MakePawn("A"));
            GLR_Mod.Settings.prioritizeUnownedGenes = true;
            // A new extension leaves its prioritizeUnownedGenes false, so the setting alone does
            // not turn prioritizing on.
            Extract(Extractor(Tuned(new GLR_GeneExtractorExtension())), MakePawn("A"));
            Assert.DoesNotContain("prioritized genes", output.ToString());
        }

        [Fact]
        public void DebugLogging_OneLineEachChangeWhenOnNoneWhenOff()
        {
            ThingDef def = Tuned(new GLR_GeneExtractorExtension { lossShockTicks = 1234, prioritizeUnownedGenes = true });
            GLR_Mod.Settings.debugLogging = true;
            Extract(Extractor(def), MakePawn("A"));
            // Four prefixed lines is what this def produces with the constructor's settings.
            Assert.Equal(4, output.ToString().Split('\n').Count(line => line.StartsWith("[Gene Lab Rebalance] ")));

            GLR_Mod.Settings.debugLogging = false;
            output.GetStringBuilder().Clear();
            Extract(Extractor(def), MakePawn("A"));
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void ExtractorTuningByDef_PatchesAddTheExtensionAndADefWithoutItIsNotChanged()
        {
            // The extension comes from the mod's Patches folder, applied by LoadMod in Game.
            Assert.True(DefDatabase<ThingDef>.GetNamed("GeneExtractor").GetModExtension<GLR_GeneExtractorExtension>().prioritizeUnownedGenes);

            GLR_Mod.Settings.regrowthDurationMultiplier = 0.5f;
            ThingDef plain = new ThingDef { defName = "Plain" };
            Building_GeneExtractor extractor = Extractor(plain);
            extractor.TryAcceptPawn(MakePawn("A"));
            Assert.Equal(30000, extractor.TicksRemaining);
            // A def without the extension keeps the base 30000-tick timer and 600000-tick regrowth
            // although speed is 1.25 and regrowth 0.5.
            Assert.Equal(600000, TicksLeft(XenogermReplicating, plain));
        }

        [Fact]
        public void ExtractorTuningByDef_FinishContextIsClearedEvenWhenFinishThrows()
        {
            GLR_Mod.Settings.regrowthDurationMultiplier = 0.5f;
            Building_GeneExtractor extractor = Extractor();
            Pawn pawn = MakePawn("A");
            extractor.TryAcceptPawn(pawn);
            // Without a gene tracker Finish throws while reading genes, before it reaches
            // ExtractXenogerm.
            pawn.genes = null;
            Assert.Throws<NullReferenceException>(() => Extract(extractor, pawn));
            GeneUtility.ExtractXenogerm(pawn, 600000);
            // The direct call keeps 600000 under the 0.5 multiplier, so the failed Finish left no
            // extractor context behind; hediffs[0] is the regrowth, which ExtractXenogerm adds
            // first.
            Assert.Equal(600000, pawn.health.hediffSet.hediffs[0].TryGetComp<HediffComp_Disappears>().ticksToDisappear);
        }

        [Fact]
        public void Clamps_CombinedRegrowthFactorAndSpeedDivisorFloor()
        {
            GLR_Mod.Settings.regrowthDurationMultiplier = 1.5f;
            // 1.5 times 4 is 6, held at 3, so 600000 becomes 1800000.
            Assert.Equal(1800000, TicksLeft(XenogermReplicating, Tuned(new GLR_GeneExtractorExtension { regrowthDurationFactor = 4f })));
            GLR_Mod.Settings.regrowthDurationMultiplier = 0.25f;
            // 0.25 times 0.1 is 0.025, raised to 0.05, so 600000 becomes 30000.
            Assert.Equal(30000, TicksLeft(XenogermReplicating, Tuned(new GLR_GeneExtractorExtension { regrowthDurationFactor = 0.1f })));

            Building_GeneExtractor extractor = Extractor(Tuned(new GLR_GeneExtractorExtension { extractionSpeedFactor = 0f }));
            extractor.TryAcceptPawn(MakePawn("A"));
            // A speed factor of 0 makes the divisor 0; raised to 0.01, it turns 30000 into
            // 3000000.
            Assert.Equal(3000000, extractor.TicksRemaining);
        }

        private static (float, float, bool, bool) Values(GLR_Settings settings)
        {
            return (settings.extractionSpeedMultiplier, settings.regrowthDurationMultiplier, settings.prioritizeUnownedGenes, settings.debugLogging);
        }

        private Building_GeneExtractor Extractor(ThingDef def = null)
        {
            // Spawned on this test's map, where Finish places the new genepack that Extract reads.
            return (Building_GeneExtractor)GenSpawn.Spawn(new Building_GeneExtractor { def = def ?? DefDatabase<ThingDef>.GetNamed("GeneExtractor") }, map);
        }

        private static ThingDef Tuned(GLR_GeneExtractorExtension extension)
        {
            return new ThingDef { defName = "Tuned", modExtensions = new List<DefModExtension> { extension } };
        }

        /// <summary>Gene names apart by spaces; a trailing ! makes an archite gene, a trailing ~ an inactive one.</summary>
        private static Pawn MakePawn(string genes)
        {
            Pawn pawn = new Pawn();
            pawn.genes.GenesListForReading.AddRange(genes.Split(' ').Select(gene => new Gene { def = GeneDef(gene), Active = !gene.EndsWith("~") }));
            return pawn;
        }

        private static GeneDef GeneDef(string gene)
        {
            string name = gene.TrimEnd('!', '~');
            if (!geneDefs.TryGetValue(name, out GeneDef def))
            {
                geneDefs[name] = def = new GeneDef { defName = name, biostatArc = gene.EndsWith("!") ? 1 : 0 };
            }
            return def;
        }

        private static Genepack Pack(string genes)
        {
            Genepack genepack = new Genepack();
            genepack.Initialize(genes.Split(' ').Select(GeneDef).ToList());
            return genepack;
        }

        /// <summary>Puts the pawn in, runs the extractor to the end and returns the new genepack's genes.</summary>
        private List<string> Extract(Building_GeneExtractor extractor, Pawn pawn)
        {
            extractor.TryAcceptPawn(pawn);
            while (extractor.ContainedPawn != null)
            {
                extractor.Tick();
            }
            // GenSpawn appends, so Last is the genepack this run's Finish placed, when it placed
            // one.
            return map.listerThings.AllThings.OfType<Genepack>().Last().GeneSet.GenesListForReading.Select(gene => gene.defName).ToList();
        }

        /// <summary>Runs a pawn through a new extractor of the def and returns the ticks left on its hediff.</summary>
        private int TicksLeft(HediffDef hediff, ThingDef def = null)
        {
            Pawn pawn = MakePawn("A");
            Extract(Extractor(def), pawn);
            return pawn.health.hediffSet.GetFirstHediffOfDef(hediff).TryGetComp<HediffComp_Disappears>().ticksToDisappear;
        }
    }
}
