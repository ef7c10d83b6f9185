/*
 * Checks the preloader patch on a fresh copy of assembly_valheim.dll read from the host's game
 * folder. Each test runs Patcher.Patch on it, writes and rereads the image, and compares the
 * result and the new host log lines with what is expected. The first test checks the added row
 * field, its reset to -1, the six NoInlining flags, and that a second run changes nothing. The
 * second renames one target method and expects the patcher to leave the assembly as it was.
 */
using System.IO;
using System.Linq;
using DorlaVan.Example;
using DorlaVan.Preloader;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class PreloaderTests
    {
        /// <summary>
        /// Each entry is Type.Method and is split on its dot below, so each must hold exactly one
        /// dot.
        /// </summary>
        private static readonly string[] s_noInline =
            { "ZDO.IncreaseDataRevision", "ZDO.IncreaseOwnerRevision", "ZDO.SetSector", "ZDOMan.AddToSector", "ZDOMan.InitialAddToSector", "ZDOMan.RemoveFromSector" };

        public PreloaderTests(HostFixture host) { }

        private static AssemblyDefinition Game()
        {
            // Reading from a MemoryStream of the file's bytes gives each test its own definition,
            // so one test's edits never reach another test.
            return AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path.Combine(GameHost.GameDir, "assembly_valheim.dll"))));
        }

        private static AssemblyDefinition Reread(AssemblyDefinition asm)
        {
            var bytes = new MemoryStream();
            asm.Write(bytes);
            // Writing and then reading back means the checks see what lands in the saved image,
            // not only the edits held in memory.
            return AssemblyDefinition.ReadAssembly(new MemoryStream(bytes.ToArray()));
        }

        /// <summary>
        /// Callers take HostFixture.Log().Length before acting, so older lines, such as those from
        /// the host's own run, cannot satisfy an assertion.
        /// </summary>
        private static string[] LogSince(int from) { return HostFixture.Log().Skip(from).ToArray(); }

        [Fact]
        public void ThePatchAddsTheRowFieldResetsItAndKeepsTheHooksFromInliningOnce()
        {
            // the host ran the patch before the game loaded: the journal keeps its rows in the field
            Assert.Contains(HostFixture.Log(), l => l.Contains("ZdoJournal: preloader: yes") && l.Contains("rows: field; NoInlining 6/6"));

            int from = HostFixture.Log().Length;
            AssemblyDefinition asm = Game();
            Patcher.Patch(asm);
            AssemblyDefinition patched = Reread(asm);
            TypeDefinition zdo = patched.MainModule.GetType("ZDO");
            FieldDefinition row = zdo.Fields.Single(f => f.Name == Patcher.RowField);
            Assert.True(row.IsPublic && !row.IsStatic && row.FieldType.MetadataType == MetadataType.Int32);
            foreach (string name in s_noInline)
            {
                string[] parts = name.Split('.');
                MethodDefinition m = patched.MainModule.GetType(parts[0]).Methods.Single(x => x.Name == parts[1]);
                Assert.True(m.NoInlining, name);
            }
            // Reset and every instance constructor must start with ldarg.0, ldc.i4.m1, stfld of
            // the row field, that is this.rp_row = -1, before any other instruction.
            foreach (MethodDefinition m in zdo.Methods.Where(x => x.Name == "Reset" || x.IsConstructor && !x.IsStatic))
            {
                var first = m.Body.Instructions.Take(3).ToArray();
                Assert.Equal(OpCodes.Ldarg_0, first[0].OpCode);
                Assert.Equal(OpCodes.Ldc_I4_M1, first[1].OpCode);
                Assert.Equal(OpCodes.Stfld, first[2].OpCode);
                Assert.Equal(Patcher.RowField, ((FieldReference)first[2].Operand).Name);
            }
            Assert.Contains(LogSince(from), l => l.Contains("assembly_valheim patched for the ZDO journal: added field ZDO.rp_row"));

            // a second run finds all of it done and changes nothing
            from = HostFixture.Log().Length;
            // patched was read back from the first patch's bytes, so this runs the patcher on an
            // image that already carries every change.
            Patcher.Patch(patched);
            Assert.Single(Reread(patched).MainModule.GetType("ZDO").Fields, f => f.Name == Patcher.RowField);
            Assert.Contains(LogSince(from), l => l.Contains("already patched for the ZDO journal, nothing changed"));
        }

        [Fact]
        public void AGameWithoutOneOfTheTargetsIsLeftUntouched()
        {
            AssemblyDefinition asm = Game();
            TypeDefinition zdo = asm.MainModule.GetType("ZDO");
            // With one target gone, the whole patch is expected to be skipped, so the ZDOMan
            // methods must not gain NoInlining either.
            zdo.Methods.Single(m => m.Name == "SetSector").Name = "SetZone"; // as a game update might rename it
            int from = HostFixture.Log().Length;
            Patcher.Patch(asm);
            AssemblyDefinition after = Reread(asm);
            Assert.DoesNotContain(after.MainModule.GetType("ZDO").Fields, f => f.Name == Patcher.RowField);
            Assert.DoesNotContain(after.MainModule.GetType("ZDOMan").Methods, m => m.NoInlining && new[] { "AddToSector", "InitialAddToSector", "RemoveFromSector" }.Contains(m.Name));
            Assert.Contains(LogSince(from), l => l.Contains("left UNTOUCHED") && l.Contains("ZDO.SetSector(ZoneSystem/SectorIndex) not found"));
        }
    }
}
