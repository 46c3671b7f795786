/*
 * Does the game's part for the mod, and no more: loads the mod folder (Keyed strings, Patches),
 * makes one map with one gene extractor of the patched def, constructs GLR_Mod once, then reads
 * commands from standard input. Arguments: the mod folder (default ".") and the config folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace GeneLabRebalance.Example
{
    public static class Program
    {
        /// <summary>
        /// All commands share this cache, so one name typed in the pawn, genepack and bank commands
        /// gives the same GeneDef object, and genes match across pawns, loose packs and banks.
        /// </summary>
        private static readonly Dictionary<string, GeneDef> geneDefs = new Dictionary<string, GeneDef>();

        public static void Main(string[] args)
        {
            // The first argument is the mod folder; ModContentPack reads About/About.xml from it
            // at once, so a folder without that file stops the program here.
            ModContentPack content = new ModContentPack(args.Length > 0 ? args[0] : ".");
            if (args.Length > 1)
            {
                // Set before the mod is built, because Mod.GetSettings reads its file from this
                // folder on first use and WriteSettings saves there later.
                Scribe.ConfigFolder = args[1];
            }
            // Must come before GetNamed below, since the GeneExtractor ThingDef enters DefDatabase
            // only here, after the Patches have been applied; the Keyed strings the settings page
            // translates are loaded here too.
            LoadedModManager.LoadMod(content);

            Map map = new Map();
            Find.Maps.Add(map);
            Building_GeneExtractor extractor = new Building_GeneExtractor { def = DefDatabase<ThingDef>.GetNamed("GeneExtractor") };
            GenSpawn.Spawn(extractor, map);
            // Null when no patch gave the def a GLR_GeneExtractorExtension, so the printed line
            // shows whether the Patches reached the extractor.
            GLR_GeneExtractorExtension extension = extractor.def.GetModExtension<GLR_GeneExtractorExtension>();
            Console.WriteLine("GeneExtractor: " + (extension == null ? "no extension" : $"extension, prioritize unowned {extension.prioritizeUnownedGenes}"));

            GLR_Mod mod = new GLR_Mod(content);
            Pawn pawn = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries turns a blank line into an empty array, whose FirstOrDefault
                // is null and is ignored; the words after the first are the gene names for pawn,
                // genepack and bank.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string[] genes = words.Skip(1).ToArray();
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "settings":
                        DrawSettings(mod);
                        break;
                    // A slider or toggle command with the wrong word count or a number that does
                    // not parse misses its guard and falls through to the help text.
                    case "slider" when words.Length == 3 && int.TryParse(words[1], out int slider) && float.TryParse(words[2], out float value):
                        Listing_Standard.QueuedSliders[slider] = value;
                        // The lambda removes the queued entry if it is still there and reports
                        // whether it was, which TakeInput reads as no control having taken it.
                        TakeInput(mod, () => Listing_Standard.QueuedSliders.Remove(slider), $"slider {slider}");
                        break;
                    case "toggle" when words.Length == 2 && int.TryParse(words[1], out int checkbox):
                        Listing_Standard.QueuedToggles.Add(checkbox);
                        TakeInput(mod, () => Listing_Standard.QueuedToggles.Remove(checkbox), $"checkbox {checkbox}");
                        break;
                    case "close":
                        // Only this command saves; slider and toggle changes stay in memory until
                        // it runs, and quit or end of input leaves the file as it was.
                        mod.WriteSettings();
                        Console.WriteLine("settings written");
                        break;
                    case "pawn":
                        pawn = new Pawn();
                        foreach (string gene in genes)
                        {
                            pawn.genes.GenesListForReading.Add(new Gene { def = GetGeneDef(gene), Active = !gene.EndsWith("~") });
                        }
                        Console.WriteLine($"pawn with {genes.Length} genes");
                        break;
                    case "genepack":
                        GenSpawn.Spawn(MakeGenepack(genes), map);
                        Console.WriteLine("genepack placed");
                        break;
                    case "bank":
                        // The bank is a plain ThingWithComps carrying a CompGenepackContainer;
                        // only the bank is spawned, and the genepack inside it is never placed on
                        // the map.
                        ThingWithComps bank = new ThingWithComps();
                        CompGenepackContainer container = new CompGenepackContainer();
                        container.ContainedGenepacks.Add(MakeGenepack(genes));
                        bank.comps.Add(container);
                        GenSpawn.Spawn(bank, map);
                        Console.WriteLine("gene bank placed");
                        break;
                    case "enter" when pawn == null:
                        Console.WriteLine("no pawn: make one with pawn GENE...");
                        break;
                    // Guards are tried in order, so a missing pawn is reported first, and a pawn
                    // already inside is never offered to TryAcceptPawn again.
                    case "enter" when extractor.ContainedPawn == pawn:
                        Console.WriteLine("the pawn is already inside");
                        break;
                    case "enter":
                        extractor.TryAcceptPawn(pawn);
                        // The extractor refuses while another pawn is inside, so the outcome is
                        // read back from ContainedPawn; the timer shows the mod's change, as the
                        // tests' speed multiplier of 1.25 turns the base 30000 ticks into 24000.
                        Console.WriteLine($"{(extractor.ContainedPawn == pawn ? "taken" : "refused")}; timer {extractor.TicksRemaining} ticks");
                        break;
                    case "run" when extractor.ContainedPawn == null:
                        Console.WriteLine("the extractor is empty");
                        break;
                    case "run":
                        Run(extractor, map);
                        break;
                    case "quit":
                        return;
                    default:
                        Console.WriteLine("commands: settings, slider N VALUE, toggle N, close, pawn GENE..., genepack GENE..., bank GENE..., enter, run, quit");
                        break;
                }
            }
        }

        private static void DrawSettings(GLR_Mod mod)
        {
            Console.WriteLine(mod.SettingsCategory());
            mod.DoSettingsWindowContents(new Rect());
        }

        /// <summary>
        /// The page takes queued input while it is drawn, and its labels come before the controls,
        /// so, as on the game's next frame, it is drawn once unseen before it is shown. Input left in
        /// the queue means the page has no such control.
        /// </summary>
        private static void TakeInput(GLR_Mod mod, Func<bool> removeLeftover, string control)
        {
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Null);
            mod.DoSettingsWindowContents(new Rect());
            Console.SetOut(console);
            // Both Remove calls return true only while the entry is still queued, so true means
            // the hidden drawing had no control with that number, and the page is not shown again.
            if (removeLeftover())
            {
                Console.WriteLine("no " + control);
                return;
            }
            DrawSettings(mod);
        }

        /// <summary>A trailing ! makes an archite gene, a trailing ~ an inactive one; one name is one def.</summary>
        private static GeneDef GetGeneDef(string gene)
        {
            string name = gene.TrimEnd('!', '~');
            if (!geneDefs.TryGetValue(name, out GeneDef def))
            {
                geneDefs[name] = def = new GeneDef { defName = name };
            }
            // The archite mark sticks to the shared def: after "pawn A!", a later "genepack A"
            // also holds an archite A, and leaving the ! off never resets it.
            if (gene.EndsWith("!"))
            {
                def.biostatArc = 1;
            }
            return def;
        }

        private static Genepack MakeGenepack(string[] genes)
        {
            Genepack genepack = new Genepack();
            genepack.Initialize(genes.Select(GetGeneDef).ToList());
            return genepack;
        }

        private static void Run(Building_GeneExtractor extractor, Map map)
        {
            Pawn pawn = extractor.ContainedPawn;
            // GenSpawn appends to AllThings, so counting now and skipping that many afterwards
            // lists only genepacks spawned during this run, not packs placed by earlier commands.
            int thingsBefore = map.listerThings.AllThings.Count;
            int ticks = 0;
            while (extractor.ContainedPawn != null)
            {
                extractor.Tick();
                // The stub's Tick counts the timer down once per call and finishes at zero, so the
                // printed count equals the timer shown when the pawn entered, 24000 for a timer of
                // 24000.
                ticks++;
            }

            Console.WriteLine($"finished after {ticks} ticks");
            foreach (Genepack genepack in map.listerThings.AllThings.Skip(thingsBefore).OfType<Genepack>())
            {
                // Finish spawns no genepack when the pawn has no active gene without archite cost,
                // and then nothing is listed here.
                Console.WriteLine("new genepack: " + string.Join(" ", genepack.GeneSet.GenesListForReading.Select(gene => gene.defName)));
            }
            foreach (Hediff hediff in pawn.health.hediffSet.hediffs)
            {
                Console.WriteLine($"{hediff.def.defName}: {hediff.TryGetComp<HediffComp_Disappears>().ticksToDisappear} ticks left");
            }
        }
    }
}
