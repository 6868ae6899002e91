/*
 * Runs either a self-test of the update logic or, by default, the Windows Forms launcher. In
 * self-test mode, `Tests.Run` exercises `Updates` against a throwaway temp folder and a `publish`
 * folder beside the executable. It covers name validation, DATA.INI merging, manifest signature
 * checks, payload hashes, installing, downgrade refusal and crash recovery from a journal. The
 * outcome is written to test-results.txt and returned as the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SolroRix
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Set before either path runs, so both the tests and the launcher use TLS 1.2 for
            // connections that go through ServicePointManager.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Only an exact first argument of "--self-test" selects the tests, and no window is
            // created then; 0 means pass and 1 means failure.
            if (args.Length > 0 && args[0] == "--self-test") return Tests.Run();
            // Both visual-style calls must come before the first window is created, so they stay
            // ahead of Application.Run.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the launcher form closes, after which the process exits with 0.
            Application.Run(new Launcher());
            return 0;
        }
    }

    public static class Tests
    {
        /// <summary>
        /// A failed check throws with its label, so the first failure ends Run and the label shows
        /// in the results file.
        /// </summary>
        static void Assert(bool condition, string label)
        {
            if (!condition) throw new Exception(label);
        }

        /// <summary>
        /// Any exception type counts as a rejection, so a throw for an unrelated reason also
        /// passes; only normal completion fails.
        /// </summary>
        static void Reject(Action action, string label)
        {
            try { action(); }
            catch { return; }
            throw new Exception("Not rejected: " + label);
        }

        public static int Run()
        {
            // The GUID in "N" format (32 hex digits) makes the folder unique per run, and the
            // finally block deletes it recursively even on failure.
            string temp = Path.Combine(Path.GetTempPath(), "SolroRix test " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                // SafeName must throw for each of these: parent traversal, an absolute path, a
                // colon stream suffix, a non-GRF top-level file, an unlisted subfolder, backslash
                // separators and an unlisted System file.
                string[] bad = { "../solrorix.grf", @"C:\solrorix.grf", "solrorix.grf:ads", "evil.exe", "sub/solrorix.grf", "System/../evil.lua", "System/itemInfo_EN.lua:ads", "System/other.lua", @"System\itemInfo_EN.lua" };
                foreach (string name in bad) Reject(() => Updates.SafeName(name), name);
                // The accepted set is top-level GRF archives, System/itemInfo_EN.lua and a
                // top-level Ragnarok.exe, but not that executable inside a folder.
                Updates.SafeName("solrorix-supernovice.grf");
                Updates.SafeName("System/itemInfo_EN.lua");
                Updates.SafeName("Ragnarok.exe");
                Reject(() => Updates.SafeName("System/Ragnarok.exe"), "nested executable");

                string ini = "[Data]\r\n0=solrorix-emblem-http.grf\r\n1=solrorix.grf\r\n2=data.grf\r\n[Other]\r\nx=1\r\n";
                string[] patches = { "solrorix-emblem-http.grf", "solrorix-supernovice.grf", "solrorix.grf" };
                string merged = Updates.MergeIni(ini, patches);
                // Worked example: one new patch is inserted after the emblem archive, so data.grf
                // moves from key 2 to key 3 while the other section survives.
                Assert(merged.Contains("0=solrorix-emblem-http.grf") && merged.Contains("1=solrorix-supernovice.grf") && merged.Contains("3=data.grf") && merged.Contains("[Other]"), "INI merge");
                Assert(Updates.MergeIni(merged, patches) == merged, "INI idempotency");
                // Lua files and the executable are installable but must never appear in the
                // archive list.
                Assert(!Updates.MergeIni(ini, patches.Concat(new[] { "System/itemInfo_EN.lua" })).Contains("itemInfo_EN.lua"), "Lua excluded from GRF list");
                Assert(!Updates.MergeIni(ini, patches.Concat(new[] { "Ragnarok.exe" })).Contains("Ragnarok.exe"), "Executable excluded from GRF list");
                // Uses "\n" line endings; a repeated [Data] header must throw.
                Reject(() => Updates.MergeIni("[Data]\n[Data]", patches), "duplicate section");

                // A missing published file throws here and is reported as a failure.
                string publish = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publish");
                byte[] m = File.ReadAllBytes(Path.Combine(publish, "manifest.json"));
                byte[] sig = File.ReadAllBytes(Path.Combine(publish, "manifest.sig"));
                Manifest manifest = Updates.Verify(m, sig);
                // Cloning keeps m intact for later use, and flipping the low bit of the first byte
                // must break the signature.
                byte[] tampered = (byte[])m.Clone();
                tampered[0] ^= 1;
                Reject(() => Updates.Verify(tampered, sig), "signature tampering");
                foreach (PatchFile file in manifest.files)
                {
                    // Payloads are stored under their hash, so both the length and the recomputed
                    // hash must match the manifest entry.
                    byte[] bytes = File.ReadAllBytes(Path.Combine(publish, "files", file.sha256 + ".grf"));
                    Assert(bytes.Length == file.size && Updates.Hash(bytes) == file.sha256, "payload checksum");
                }

                File.WriteAllText(Path.Combine(temp, "DATA.INI"), ini);
                File.WriteAllText(Path.Combine(temp, "solrorix.grf"), "original");
                File.WriteAllText(Path.Combine(temp, "Ragnarok.exe"), "original executable");
                // ToDictionary throws if the manifest lists a name twice.
                var files = manifest.files.ToDictionary(f => f.name, f => File.ReadAllBytes(Path.Combine(publish, "files", f.sha256 + ".grf")));
                Updates.Install(temp, manifest, files);
                Assert(!File.Exists(Path.Combine(temp, ".solrorix-update.json")), "journal cleaned");
                Assert(Directory.GetFiles(Path.Combine(temp, ".solrorix"), "Ragnarok.exe", SearchOption.AllDirectories).Any(p => File.ReadAllText(p) == "original executable"), "Executable backed up");

                // Reinstalling the same version with no payloads must still leave the base archive
                // listed in DATA.INI.
                Updates.Install(temp, manifest, new Dictionary<string, byte[]>());
                Assert(File.ReadAllText(Path.Combine(temp, "DATA.INI")).Contains("data.grf"), "base preserved");
                // The same files under version minus one must be refused.
                Manifest old = new Manifest { version = manifest.version - 1, files = manifest.files };
                Reject(() => Updates.Install(temp, old, files), "downgrade");

                // Simulates an interrupted install: solrorix-added.grf is in the journal's files
                // but not in existing, so recovery must delete it, while solrorix.grf comes back
                // from the backup.
                string backup = Path.Combine(temp, ".solrorix", "backup-123");
                Directory.CreateDirectory(backup);
                File.WriteAllText(Path.Combine(backup, "solrorix.grf"), "recover me");
                File.WriteAllText(Path.Combine(temp, ".solrorix-update.json"), Updates.Json.Serialize(new Journal { backup = "backup-123", files = new[] { "solrorix.grf", "solrorix-added.grf" }, existing = new[] { "solrorix.grf" } }));
                File.WriteAllText(Path.Combine(temp, "solrorix-added.grf"), "partial");
                Updates.Recover(temp);
                Assert(File.ReadAllText(Path.Combine(temp, "solrorix.grf")) == "recover me" && !File.Exists(Path.Combine(temp, "solrorix-added.grf")), "crash recovery");

                string lua = "System/itemInfo_EN.lua";
                Directory.CreateDirectory(Path.Combine(temp, "System"));
                File.WriteAllText(Path.Combine(temp, lua), "original lua");
                byte[] luaPayload = Encoding.ASCII.GetBytes("updated lua");
                // Version plus one keeps this install above the one already recorded, so it is not
                // refused as a downgrade.
                Manifest updateLua = new Manifest
                {
                    version = manifest.version + 1,
                    files = new[] { new PatchFile { name = lua, size = luaPayload.Length, sha256 = Updates.Hash(luaPayload) } }
                };
                Updates.Install(temp, updateLua, new Dictionary<string, byte[]> { { lua, luaPayload } });
                Assert(File.ReadAllText(Path.Combine(temp, lua)) == "updated lua", "nested Lua installation");
                Assert(!File.ReadAllText(Path.Combine(temp, "DATA.INI")).Contains("itemInfo_EN.lua"), "nested Lua does not change archive list");
                // The backup mirrors the System subfolder, so recovery must resolve nested names
                // inside the backup folder.
                string backupLua = Path.Combine(temp, ".solrorix", "backup-456", "System");
                Directory.CreateDirectory(backupLua);
                File.WriteAllText(Path.Combine(backupLua, "itemInfo_EN.lua"), "restored lua");
                File.WriteAllText(Path.Combine(temp, ".solrorix-update.json"), Updates.Json.Serialize(new Journal { backup = "backup-456", files = new[] { lua }, existing = new[] { lua } }));
                Updates.Recover(temp);
                Assert(File.ReadAllText(Path.Combine(temp, lua)) == "restored lua", "nested Lua recovery");
                // Overwrites any earlier result beside the executable.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results.txt"), "PASS: signature, tamper rejection, paths, INI preservation/idempotency, payload hashes, install, downgrade rejection, crash recovery.");
                return 0;
            }
            catch (Exception ex)
            {
                // On failure the file receives the full exception text, including the failing
                // label.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-results.txt"), ex.ToString());
                return 1;
            }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
    }
}
