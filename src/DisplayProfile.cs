/*
 * Compares a fixed set of NVIDIA driver profile settings with target values and, depending on the
 * command-line mode, lists them, checks them, test-writes them, or writes and saves them, keeping
 * a backup file that a later restore replays. Main lets only one run proceed at a time through a
 * named mutex, then passes the mode and optional backup path to Run. Run binds driver functions by
 * numeric id through nvapi_QueryInterface, opens a session and the base profile, and calls a final
 * session function in its finally block. Setting records are fixed-size byte buffers built by
 * Blank and accessed with Num and Put at the offsets below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal class DisplayProfile
{
    // Byte offsets and size of the driver setting record.
    private const int Id = 4100;
    private const int Type = 4104;
    private const int Location = 4108;
    private const int Predefined = 4112;
    private const int Value = 8220;
    private const int Size = 12320;
    private const int Missing = -160;

    /// <summary>
    /// Maps each setting id to the number it should hold; restore accepts only ids listed here. For
    /// the two string ids this number is written first and then overwritten by text, which for
    /// 0x10354FF8 is empty, so its four zero bytes remain.
    /// </summary>
    private static readonly Dictionary<uint, uint> preset = new Dictionary<uint, uint>
    {
        { 0x10D2BB16, 0 }, { 0x20FDD1F9, 0 }, { 0x10835002, 0 }, { 0x10835005, 0 },
        { 0x98C1AC, 0 }, { 0x2072C5A3, 0 }, { 0xE73211, 1 }, { 0xCE2691, 20 },
        { 0x19BB68, 1 }, { 0x2ECAF2, 0 }, { 0xA879CF, 138504007 }, { 0x1074C972, 0 },
        { 0x107D639D, 0 }, { 0x10D48A85, 0 }, { 0x107EFC5B, 1 }, { 0x10D773D2, 0 },
        { 0x20C1221E, 0 }, { 0x64B541, 1 }, { 0x198FFF, 1 }, { 0xAC8497, 10240 },
        { 0x1057EB71, 1 }, { 0x10111133, 1 }, { 0x20D690F8, 2 }, { 0x667329, 0 },
        { 0x664339, 0 }, { 0x7BA09E, 1 }, { 0x10354FF8, 0 }, { 0x20D0F3E6, 0 },
        { 0x5F543, 2 }, { 0x10835000, 1 }, { 0x10444444, 0 }, { 0xD5E9C7, 0 },
        { 0x10ECECC9, 0 }
    };

    private static int Main(string[] args)
    {
        try
        {
            // With no arguments the mode is inspect; the optional second argument is the backup
            // file path.
            string mode = args.Length > 0 ? args[0] : "inspect";
            if (!new[] { "inspect", "check", "preview", "apply", "restore" }.Contains(mode))
                throw new Exception("Unknown operation");

            // WaitOne(0) does not block, so a second concurrent run fails at once and exits with
            // 1.
            using (var m = new Mutex(false, "Local\\AlmeToProfile"))
            {
                try { if (!m.WaitOne(0)) throw new Exception("A profile change is already running"); }
                catch (AbandonedMutexException) { } // The previous owner was killed.
                // ReleaseMutex is only reached once ownership is held, including when it was taken
                // over from an abandoned owner.
                try { return Run(mode, args.Length > 1 ? args[1] : null); }
                finally { m.ReleaseMutex(); }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            // Exit codes: 1 for any error, 2 from check when something differs, otherwise 0.
            return 1;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Create(out IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Session(IntPtr session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Profile(IntPtr session, out IntPtr profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Read(IntPtr session, IntPtr profile, uint id, [In, Out] byte[] data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Write(IntPtr session, IntPtr profile, [In] byte[] data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Values(uint id, ref uint count, [In, Out] byte[] data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Remove(IntPtr session, IntPtr profile, uint id);

    [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr nvapi_QueryInterface(uint id);

    private static string GpuTarget(Read read, IntPtr session, IntPtr profile)
    {
        var current = Blank();
        // Fast path: the profile already holds a text value (type 3) starting with "id,".
        if (read(session, profile, 0x20D0F3E6, current) == 0 && Num(current, Type) == 3)
        {
            string text = Encoding.Unicode.GetString(current, Value, 4096).Split('\0')[0];
            if (text.StartsWith("id,", StringComparison.OrdinalIgnoreCase)) return text;
        }

        // The header follows Blank's pattern: 0x10000 ORed with the buffer length, here 414112.
        var list = new byte[414112];
        Put(list, 0, (uint)(list.Length | 0x10000));
        uint count = 100;
        if (Bind<Values>(0x2EC39F90)(0x20D0F3E6, ref count, list) != 0 || Num(list, 8) != 3) return null;

        var targets = new List<string>();
        // Entry i starts at 12 + 4100 * (i + 1), so entry 0 is at 4112; at most 100 entries are
        // read however large count comes back.
        for (int i = 0; i < Math.Min(count, 100u); i++)
        {
            string text = Encoding.Unicode.GetString(list, 12 + Id * (1 + i), 4096).Split('\0')[0];
            if (text.StartsWith("id,", StringComparison.OrdinalIgnoreCase)) targets.Add(text);
        }
        // Returns null when there are no candidates or several distinct ones, so the caller never
        // guesses among devices.
        return targets.Distinct().Count() == 1 ? targets[0] : null;
    }

    /// <summary>
    /// Resolves a driver function by id and wraps it as delegate T; a zero pointer becomes an
    /// exception instead of a crash on call.
    /// </summary>
    private static T Bind<T>(uint id) where T : class
    {
        var p = nvapi_QueryInterface(id);
        if (p == IntPtr.Zero) throw new Exception("Driver interface unavailable: " + id.ToString("X"));
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    private static void Check(int code, string task)
    {
        if (code != 0) throw new Exception(task + " (NVAPI " + code + ")");
    }

    private static byte[] Blank()
    {
        var b = new byte[Size];
        // Size 12320 is 0x3020, so the header word is 0x10000 | Size.
        Put(b, 0, 0x00013020);
        return b;
    }

    /// <summary>
    /// BitConverter uses machine byte order, which the record layout relies on for both Put and
    /// Num.
    /// </summary>
    private static void Put(byte[] b, int offset, uint n)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, offset, 4);
    }

    private static uint Num(byte[] b, int offset)
    {
        return BitConverter.ToUInt32(b, offset);
    }

    private static string SettingName(uint id)
    {
        switch (id)
        {
            case 0x10835005: return "Background frame limit";
            case 0x5F543: case 0x10835000: return "Low latency mode (Ultra)";
            case 0xD5E9C7: return "VR variable-rate supersampling";
            case 0x10ECECC9: return "CUDA system memory fallback";
            default: return "0x" + id.ToString("X8");
        }
    }

    private static int Run(string mode, string path)
    {
        Check(Bind<Init>(0x0150E828)(), "Initialize");
        IntPtr session;
        Check(Bind<Create>(0x0694D52E)(out session), "Open session");
        try
        {
            // Load settings from the NVIDIA profile.
            Check(Bind<Session>(0x375DBD6B)(session), "Load settings");
            IntPtr profile;
            Check(Bind<Profile>(0xDA8466A0)(session, out profile), "Open base profile");

            var get = Bind<Read>(0x73BF8338);
            var set = Bind<Write>(0x577DD202);
            var save = Bind<Session>(0xFCBC7E14);
            var backup = new Dictionary<uint, string>();

            // Each backup line is an 8-digit hex id, a space, then either a Base64 copy of the
            // original record or "default"; a duplicate id makes Add throw.
            if (path != null && File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(new[] { ' ' });
                    backup.Add(Convert.ToUInt32(parts[0], 16), parts[1]);
                }
            // Restore replays the backup and returns before the preset loop runs.
            if (mode == "restore")
            {
                var remove = Bind<Remove>(0xE4A26362);
                foreach (var old in backup)
                {
                    if (!preset.ContainsKey(old.Key)) throw new Exception("Unexpected backup setting");
                    // A default entry means deleting the row.
                    int code = old.Value == "default"
                        ? remove(session, profile, old.Key)
                        : set(session, profile, Convert.FromBase64String(old.Value));
                    // A Missing result is tolerated only when removing, since the row is already
                    // absent.
                    if (code != Missing || old.Value != "default")
                        Check(code, "Restore " + old.Key.ToString("X"));
                }
                Check(save(session), "Save restored settings");
                // Deleting the backup means the next apply records fresh originals.
                if (path != null && File.Exists(path)) File.Delete(path);
                return 0;
            }

            string target = GpuTarget(get, session, profile);
            int changed = 0, stale = 0, unsupported = 0;
            foreach (var setting in preset)
            {
                var current = Blank();
                int code = get(session, profile, setting.Key, current);

                // Missing means the row is unset; current then stays blank and code stays Missing.
                if (code != 0 && code != Missing)
                    Check(code, "Read " + setting.Key.ToString("X"));

                string text = setting.Key == 0x20D0F3E6 ? target : "";
                bool isString = setting.Key == 0x10354FF8 || setting.Key == 0x20D0F3E6;
                // Only the GPU string setting can get null text, when GpuTarget finds no single
                // device.
                if (text == null)
                {
                    Console.WriteLine("Driver skipped OpenGL GPU: choose the device in Control Panel.");
                    unsupported++;
                    continue;
                }
                // String settings must read back as type 3 and numeric ones as type 0; anything
                // else is counted, not overwritten.
                if (code == 0 && Num(current, Type) != (isString ? 3u : 0u))
                {
                    Console.WriteLine("Unsupported type " + setting.Key.ToString("X"));
                    unsupported++;
                    continue;
                }

                // Strings compare the UTF-16 text up to the first NUL; numbers compare the first
                // value word.
                bool already = code == 0 && (isString
                    ? Encoding.Unicode.GetString(current, Value, 4096).Split('\0')[0] == text
                    : Num(current, Value) == setting.Value);
                if (mode == "inspect")
                    Console.WriteLine(setting.Key.ToString("X8") + " " +
                        (code == 0 ? Num(current, Value).ToString("X") : "unset") + " -> " + setting.Value.ToString("X"));
                if (already) continue;

                stale++;
                // inspect and check only count differences; preview writes into the session too
                // but never saves.
                if (mode != "apply" && mode != "preview") continue;

                var data = Blank();
                Put(data, Id, setting.Key);
                Put(data, Type, isString ? 3u : 0u);
                Put(data, Value, setting.Value);
                if (isString) Encoding.Unicode.GetBytes(text).CopyTo(data, Value);
                code = set(session, profile, data);
                // These three results are reported as skipped and counted as unsupported rather
                // than aborting the run.
                if (code == Missing || code == -104 || code == -9)
                {
                    Console.WriteLine("Driver skipped " + SettingName(setting.Key) + " (" + code + ")");
                    unsupported++;
                    continue;
                }
                // For an unset row current is blank, so its Id word is 0 and the backup below
                // stores "default", which restore turns into a removal. Entries already loaded
                // from an earlier backup file keep their first original.
                Check(code, "Set " + setting.Key.ToString("X"));

                // Record the user's original row for this id once.
                if (!backup.ContainsKey(setting.Key))
                    backup.Add(setting.Key, Num(current, Id) == setting.Key && Num(current, Location) == 0 && Num(current, Predefined) == 0
                        ? Convert.ToBase64String(current) : "default");

                // The driver can accept a write yet store something else, so the value is read
                // back and compared.
                var verify = Blank();
                Check(get(session, profile, setting.Key, verify), "Read back " + setting.Key.ToString("X"));
                bool rejected = isString
                    ? Encoding.Unicode.GetString(verify, Value, 4096).Split('\0')[0] != text
                    : Num(verify, Value) != setting.Value;
                if (rejected) throw new Exception("Driver rejected " + setting.Key.ToString("X"));
                changed++;
            }

            // Returns 2 if any setting was stale or unsupported.
            if (mode == "check") return stale == 0 && unsupported == 0 ? 0 : 2;
            // The backup is written before the driver save, so a saved change always has a restore
            // file; if anything threw earlier, neither happens.
            if (mode == "apply" && changed > 0)
            {
                if (String.IsNullOrEmpty(path)) throw new Exception("Missing backup path");
                // Writing a temp file and then replacing or moving it means a failed write never
                // leaves a half-written backup at path.
                string temp = path + ".tmp";
                File.WriteAllLines(temp, backup.Select(v => v.Key.ToString("X8") + " " + v.Value));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                Check(save(session), "Save driver settings");
            }
            // preview reports its validated writes, which were never saved.
            Console.WriteLine((mode == "preview" ? "Validated without saving " : "Changed ") + changed + ", unsupported " + unsupported);
            return 0;
        }
        finally
        {
            // Runs on every exit from the try, including errors after the session was opened.
            Bind<Session>(0xDAD9CFF8)(session);
        }
    }
}
