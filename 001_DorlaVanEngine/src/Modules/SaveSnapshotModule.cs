using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;

using BepInEx.Logging;

using HarmonyLib;

using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Two savers. The world save copies only the dirty ZDOs' extra data into pooled flat arrays at the
    /// save point and serves the game's save thread from that copy instead of the game's full clones. The
    /// profile save snapshots the profile and minimap on the main thread and builds, hashes and writes the
    /// file on a writer thread. Both write the bytes the game's own writer would. On an unverified game
    /// version the game saves as it is and, with SaveVerify on, the module's files are only made and compared.
    ///
    /// A failed save turns that saver off for the rest of the session; the game's path takes over.
    /// </summary>
    [EngineModule]
    public static class SaveSnapshotModule
    {
        /// <summary>
        /// When false, every snapshot copy runs its eight tasks on the calling thread; when true,
        /// RunAll may add pool threads, subject to ParallelMinWork and the CPU count.
        /// </summary>
        public static bool Parallel = true;

        /// <summary>
        /// The copy runs on pool threads only when eight times the dirty ZDO count reaches this much work.
        /// </summary>
        public static int ParallelMinWork = 20000;

        /// <summary>
        /// With !<see cref="SaveVerify"/> and only one cpu, a save whose dirty set is at least this share
        /// of the largest ZDO map is made by the game's path.
        /// </summary>
        public static double OneCpuDirtyShare = .5;

        /// <summary>
        /// World saves made from the snapshot, saves left to the game's path (the last reason in
        /// <see cref="LastWorldFallback"/>), and failures.
        /// </summary>
        public static long WorldSnapshots;
        public static long WorldFallbacks;
        public static string LastWorldFallback = "";
        public static long WorldErrors;
        /// <summary>
        /// ServeCalls counts GetSaveData calls answered from a snapshot. ServeMisses counts Locate
        /// calls whose per-thread cursor hint did not match; each of these goes through the hash
        /// index instead.
        /// </summary>
        public static long ServeCalls;
        public static long ServeMisses;
        /// <summary>
        /// Counts shadow copies taken on an unverified game version, each saved into the verify
        /// folder by ShadowWorld and released at once.
        /// </summary>
        public static long WorldShadows;

        /// <summary>
        /// Figures from the last snapshot TakeSnapshot completed, shown by Describe. LastBytes is
        /// Capture's size estimate, not a measured allocation.
        /// </summary>
        public static int LastZdos;
        public static int LastChunks;
        public static int LastThreads;
        public static long LastBytes;
        public static double LastCaptureMs;
        /// <summary>Game-thread time of ZDOMan.PrepareSave, without the SaveVerify reference work.</summary>
        public static double LastPrepareMs;
        public static double MaxPrepareMs;
        /// <summary>Time of the SaveVerify reference copy of the last prepared save: not part of the save.</summary>
        public static double VerifyWorldRefMs;

        /// <summary>
        /// Profile counters: saves handed to the writer thread, stand-downs with a reason (the
        /// game's own no-save cases are not counted), and failures that turned the profile saver
        /// off.
        /// </summary>
        public static long ProfileAsyncSaves;
        public static long ProfileFallbacks;
        public static string LastProfileFallback = "";
        public static long ProfileErrors;
        /// <summary>
        /// Counts main-thread Flush calls that had to block because the writer thread had not yet
        /// set Done.
        /// </summary>
        public static long ProfileFlushWaits;
        public static long ProfileShadows;

        /// <summary>
        /// Main-thread time of the module's SavePlayerProfile prefix with the SaveVerify reference
        /// work (s_profileExcludedMs) subtracted, and its maximum since the last reset or feature
        /// switch.
        /// </summary>
        public static double LastProfileMainMs;
        public static double MaxProfileMainMs;
        /// <summary>
        /// Writer-thread time of the last finished job, copied from ProfileJob.WorkerMs when Finish
        /// runs on the main thread.
        /// </summary>
        public static double LastProfileWorkerMs;
        public static double MaxFlushWaitMs;
        /// <summary>
        /// Game-thread time after the writer is done: the map bytes into the profile, SavingFinished, and
        /// the game's own save when the writer failed.
        /// </summary>
        public static double LastProfileFinishMs;
        public static double MaxProfileFinishMs;
        /// <summary>
        /// Time of the profile SaveVerify work: the reference save in BeginWrite, or the shadow
        /// build, with the shadow compare time added after SavePlayerToDisk.
        /// </summary>
        public static double VerifyProfileRefMs;

        /// <summary>
        /// Size of the last profile file the writer produced: two 4-byte lengths plus the package
        /// and the hash.
        /// </summary>
        public static long LastProfileBytes;
        /// <summary>
        /// SaveVerify results. They are updated with Interlocked because the world compare runs on
        /// the game's save thread while ResetCounters can run elsewhere.
        /// </summary>
        public static long VerifyWorldRuns;
        public static long VerifyWorldFiles;
        public static long VerifyWorldMismatches;
        public static long VerifyWorldBytes;
        public static long VerifyProfileRuns;
        public static long VerifyProfileMismatches;
        public static long VerifyMapMismatches;
        /// <summary>
        /// One-line summary of the last world or profile compare, written from whichever thread
        /// made it.
        /// </summary>
        public static string LastVerify = "";

        /// <summary>
        /// Each Features.Register gives a named switch with a default and a description. The
        /// Switched handlers added in Install react when it changes.
        /// </summary>
        private static readonly Feature s_world = Features.Register(
            "SaveSnapshot", true,
            "World save: only the dirty ZDOs' extra data is copied at the save point (into pooled flat "
            + "arrays, deep), and the save thread writes from that copy: same files, no full-world clone, no data race.");

        /// <summary>
        /// On by default; the prefix still stands down on any blocker from ProfileBlocker.
        /// </summary>
        private static readonly Feature s_profile = Features.Register(
            "ProfileSaveAsync", true,
            "Player profile save: the profile and minimap are snapshotted on the main thread; the map "
            + "bytes, hash and file write (.new + replace, as the game) run on a writer thread.");

        /// <summary>
        /// Off by default. When on, it adds a reference run of the game's own save path to every
        /// module save, or makes the shadow path possible on an unverified version.
        /// </summary>
        private static readonly Feature s_verify = Features.Register(
            "SaveVerify", false,
            "Lab: with SaveSnapshot / ProfileSaveAsync, also runs the game's save path into "
            + "<save data>/rp_saveverify and byte-compares (a difference: that save is the game's, and the rest of the "
            + "session). On an unverified game version the game saves and the module's files are only made and compared.");

        /// <summary>
        /// Saves are only made from the module's copies on a game version its save path was checked
        /// against. On other versions the game saves as it is; the module makes and compares its own
        /// files only with SaveVerify on.
        /// </summary>
        private static readonly string[] VerifiedGameVersions = { "1.0.20" };
        /// <summary>
        /// The running game version as text, or "?" plus the exception message when it could not be
        /// read. s_versionOk is true only when this exact text is in VerifiedGameVersions.
        /// </summary>
        private static string s_gameVersion = "?";
        private static bool s_versionOk;
        /// <summary>
        /// Read once at type load. With one CPU, RunAll uses no helpers and BeforeExtraPrepareSave
        /// may leave large dirty sets to the game's clone.
        /// </summary>
        private static int s_cpus = Environment.ProcessorCount;
        /// <summary>
        /// Set only when InstallWorld or InstallProfile completed without throwing. While false,
        /// the matching patches are either absent or return to the game's path at once.
        /// </summary>
        private static bool s_worldReady;
        private static bool s_profileReady;
        /// <summary>
        /// Set on any failure of the module's own saver. Nothing in this class clears these flags,
        /// so once set the blockers keep that saver off for the rest of the process.
        /// </summary>
        private static bool s_worldFailed;
        private static bool s_profileFailed;
        /// <summary>
        /// Thread that ran Install, taken as the main thread. Report, Flush and the live serve path
        /// in BeforeGetSaveData compare the current thread's id against it.
        /// </summary>
        private static int s_mainThreadId;
        /// <summary>
        /// Last state line logged for each saver; SetState writes the log only when the text
        /// changes, so repeated saves in the same state stay quiet.
        /// </summary>
        private static string s_worldState = "";
        private static string s_profileState = "";
        /// <summary>
        /// Accessor for ZNet.m_saveThread, used to tell whether the game's world save thread is
        /// still running before a snapshot is reused or a profile job is finished.
        /// </summary>
        private static AccessTools.FieldRef<ZNet, Thread> s_zSaveThread;
        /// <summary>
        /// The game's live ZDOExtraData maps, held by reference. Each snapshot copies the entries
        /// of the dirty ZDOs from these, and FillLive reads them directly.
        /// </summary>
        private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings;
        private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays;
        /// <summary>
        /// Connection hash data per ZDO; CaptureConnections copies the references of the dirty ZDOs
        /// after RegenerateConnectionHashData has run.
        /// </summary>
        private static Dictionary<ZDOID, ZDOConnectionHashData> s_connHash;
        /// <summary>
        /// Keys that ZDOExtraData keeps for the session only. Both serve paths drop them from the
        /// lists handed to the game's writer.
        /// </summary>
        private static HashSet<int> s_sessionOnly;
        /// <summary>
        /// Bound to ZDOExtraData.RegenerateConnectionHashData and called right before each
        /// snapshot, so CaptureConnections reads the map as that method left it.
        /// </summary>
        private static Action s_regenerate;
        private static FieldInfo s_saveDataField;
        private static FieldInfo s_objectsByChunkField;
        private static FieldInfo s_mappingCurrentField;
        /// <summary>
        /// Reads ZDOMan.m_saveData through a Harmony field ref when one can be built, otherwise
        /// through FieldInfo. Snapshots record the object they were made for, so a save can be
        /// matched to its copy.
        /// </summary>
        private static Func<ZDOMan, object> s_saveDataOf;
        /// <summary>
        /// The eight ZDOExtraData save fields that the game's PrepareSave fills with clones, in the
        /// order VanillaClones writes them and ClearVanillaClones resets them.
        /// </summary>
        private static FieldInfo[] s_vanillaSaveFields;
        /// <summary>
        /// The world save methods checked for other patchers and MonoMod hooks before each save.
        /// </summary>
        private static MethodBase[] s_worldMethods;

        // ================================= world =================================

        private sealed class WorldSnapshot
        {
            /// <summary>
            /// Ids lists the dirty ZDOs in chunk order, the order the save thread asks for them.
            /// Position i in Ids is the index into every store and into Conns.
            /// </summary>
            internal ZDOID[] Ids = Array.Empty<ZDOID>();
            /// <summary>
            /// Count is the number of valid entries; Ids and Conns are pooled and may be longer
            /// than Count.
            /// </summary>
            internal int Count;
            internal int Chunks;
            internal int Threads;
            internal long Bytes;
            /// <summary>
            /// The ZDOMan save-data object this copy was made for. BeforeGetSaveData serves from
            /// the copy only while ZDOMan still holds that same object.
            /// </summary>
            internal object SaveData;
            internal ZDOConnectionHashData[] Conns = Array.Empty<ZDOConnectionHashData>();
            /// <summary>
            /// Copy of the session-only key set taken at capture, so the save thread filters
            /// against a set that the main thread does not change.
            /// </summary>
            internal readonly HashSet<int> Session = new HashSet<int>();
            /// <summary>
            /// One store per extra-data map. Each keeps a per-ZDO start and count into flat key and
            /// value arrays that are reused across saves.
            /// </summary>
            internal readonly Store<float> F = new Store<float>("floats", s_floats);
            internal readonly Store<Vector3> V = new Store<Vector3>("vec3", s_vec3);
            internal readonly Store<Quaternion> Q = new Store<Quaternion>("quats", s_quats);
            internal readonly Store<int> I = new Store<int>("ints", s_ints);
            internal readonly Store<long> L = new Store<long>("longs", s_longs);
            internal readonly StringStore S = new StringStore(s_strings);
            internal readonly ByteStore B = new ByteStore(s_byteArrays);

            /// <summary>
            /// Position lookup used when the serve order leaves the capture order. It is built
            /// lazily on the first cursor miss of this capture.
            /// </summary>
            internal readonly ZdoIndex Index = new ZdoIndex();
            /// <summary>
            /// Volatile so that a thread seeing true also sees the filled index that was built
            /// under _indexLock.
            /// </summary>
            private volatile bool _indexReady;
            private readonly object _indexLock = new object();
            /// <summary>
            /// The eight copy jobs: one per map plus connections. They write disjoint arrays and
            /// only read the live maps, so RunAll may run them on different threads at once.
            /// </summary>
            private readonly Action[] _tasks;

            internal WorldSnapshot()
            {
                // Built once per instance, so each Capture reuses the same delegates instead of
                // allocating new closures.
                _tasks = new Action[]
                {
                    () => F.Capture(this), () => V.Capture(this), () => Q.Capture(this),
                    () => I.Capture(this), () => L.Capture(this), () => S.Capture(this),
                    () => B.Capture(this), CaptureConnections,
                };
            }

            /// <summary>
            /// Runs on the main thread at PrepareSave. It fills Ids from the chunk lists, sizes
            /// every store for n ZDOs, then runs the eight copies. The copies read the live maps,
            /// so the game must not change those maps until Capture returns.
            /// </summary>
            internal void Capture(List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks, bool parallel)
            {
                // The first pass only counts, so Ids and Conns grow at most once per capture.
                int n = 0;
                foreach (var chunk in chunks)
                {
                    n += chunk.Item2.Count;
                }

                // Grow keeps no contents. Ids is refilled right below, and Conns is refilled by
                // CaptureConnections.
                Grow(ref Ids, n);
                Grow(ref Conns, n);
                int at = 0;
                foreach (var chunk in chunks)
                {
                    foreach (ZDO zdo in chunk.Item2)
                    {
                        Ids[at++] = zdo.m_uid;
                    }
                }

                Count = n;
                Chunks = chunks.Count;
                // Cleared here; TakeSnapshot sets it only after a capture that did not throw, so a
                // failed capture can never match a live save.
                SaveData = null;
                // The previous save's index is stale once Ids change; Locate rebuilds it on
                // demand.
                _indexReady = false;
                F.Prepare(n);
                V.Prepare(n);
                Q.Prepare(n);
                I.Prepare(n);
                L.Prepare(n);
                S.Prepare(n);
                B.Prepare(n);
                // Clear followed by UnionWith replaces the pooled set's contents with the current
                // session-only keys without allocating a new set.
                Session.Clear();
                Session.UnionWith(s_sessionOnly);
                // Parallel only when 8 × n reaches ParallelMinWork. With the default 20000, 2500
                // dirty ZDOs give exactly 20000 and may use helpers; 2499 give 19992 and run on
                // one thread.
                Threads = RunAll(_tasks, parallel && !(8L * n < ParallelMinWork));
                // Estimate: each store's own figure plus 8 + IntPtr.Size per ZDO. For example,
                // 1000 ZDOs on a 64-bit runtime add 16000 bytes.
                Bytes = F.Bytes() + V.Bytes() + Q.Bytes() + I.Bytes() + L.Bytes() + S.Bytes() + B.Bytes()
                    + (long)n * (8 + IntPtr.Size);
            }

            /// <summary>
            /// Copies each dirty ZDO's connection hash data reference, or null when it has none.
            /// The object itself is not cloned.
            /// </summary>
            private void CaptureConnections()
            {
                int n = Count;
                for (int i = 0; i < n; i++)
                {
                    Conns[i] = s_connHash.TryGetValue(Ids[i], out var c) ? c : null;
                }
            }

            /// <summary>
            /// Called only from Locate under _indexLock. _indexReady is set last so that other
            /// threads never use a half-built index.
            /// </summary>
            private void BuildIndex()
            {
                Index.Reset(Count);
                for (int i = 0; i < Count; i++)
                {
                    // If an id appeared twice, AddOrGet keeps its first position.
                    Index.AddOrGet(Ids[i], i);
                }

                _indexReady = true;
            }

            /// <summary>
            /// Returns the position of zid in Ids, or -1. The save thread asks in capture order, so
            /// the per-thread cursor usually points at the answer: after serving position 5 it
            /// tries 6 next. A mismatch counts a miss and uses the hash index.
            /// </summary>
            internal int Locate(ZDOID zid)
            {
                // A cursor left by another snapshot is ignored. A stale cursor of the same pooled
                // object is harmless, because the hint is checked against Ids before it is used.
                int hint = t_cursorOwner == this ? t_cursor : 0;
                int at;
                // hint < Count keeps a cursor that has passed the last ZDO from reading stale pool
                // entries beyond Count.
                if (hint < Count && Ids[hint] == zid)
                {
                    at = hint;
                }
                else
                {
                    Interlocked.Increment(ref ServeMisses);
                    if (!_indexReady)
                    {
                        // Double-checked: several callers could miss at once, and only the first
                        // one builds the index.
                        lock (_indexLock)
                        {
                            if (!_indexReady)
                            {
                                BuildIndex();
                            }
                        }
                    }

                    at = Index.Find(zid);
                    if (at < 0)
                    {
                        return -1;
                    }
                }

                // The next call on this thread tries the following position first.
                t_cursorOwner = this;
                t_cursor = at + 1;
                return at;
            }

            /// <summary>
            /// Drops the references the copy holds, so the pool can be reused by the next snapshot.
            /// </summary>
            internal void Release()
            {
                // Store.Release clears reference-type values (strings, byte arrays) so the pool
                // stops holding game data between saves; value-type arrays are left as they are.
                F.Release();
                V.Release();
                Q.Release();
                I.Release();
                L.Release();
                S.Release();
                B.Release();
                // Only the first Count slots can hold references from this save.
                Array.Clear(Conns, 0, Count);
                SaveData = null;
                _indexReady = false;
            }
        }

        /// <summary>
        /// Field accessors into BinarySearchDictionary's private arrays. The copy reads m_keys,
        /// m_values and m_length directly instead of enumerating each dictionary.
        /// </summary>
        private static class Bsd<T>
        {
            internal static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, int[]> Keys =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, int[]>("m_keys");
            internal static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, T[]> Values =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, T[]>("m_values");
            internal static readonly AccessTools.FieldRef<BinarySearchDictionary<int, T>, ushort> Length =
                AccessTools.FieldRefAccess<BinarySearchDictionary<int, T>, ushort>("m_length");

            /// <summary>
            /// Inserts keys 3 then 1 into a fresh dictionary and expects length 2 with the keys
            /// stored sorted as [1, 3]. Anything else throws, and InstallWorld then leaves the
            /// world saver out.
            /// </summary>
            internal static void Check()
            {
                var probe = new BinarySearchDictionary<int, T>();
                probe[3] = default(T);
                probe[1] = default(T);
                if (Length(probe) != 2 || Keys(probe) == null || Keys(probe)[0] != 1 || Keys(probe)[1] != 3 || Values(probe) == null)
                {
                    throw new InvalidOperationException("BinarySearchDictionary<int, " + typeof(T).Name + "> layout changed");
                }
            }
        }

        // One map's copy: per ZDO a start and a count into flat key and value arrays.
        private class Store<T>
        {
            /// <summary>
            /// Start[i] and Count[i] locate ZDO i's entries in Keys and Values; Total is the number
            /// of slots in use. For example, ZDO 0 with 3 floats and ZDO 1 with 2 give Start = [0,
            /// 3], Count = [3, 2], Total = 5.
            /// </summary>
            internal readonly Dictionary<ZDOID, BinarySearchDictionary<int, T>> Map;
            internal readonly string Name;
            internal int Total;
            internal int[] Start = Array.Empty<int>();
            /// <summary>
            /// ushort matches the type of BinarySearchDictionary's m_length, so every count fits
            /// without a range check.
            /// </summary>
            internal ushort[] Count = Array.Empty<ushort>();
            internal int[] Keys = Array.Empty<int>();
            internal T[] Values = Array.Empty<T>();

            internal Store(string name, Dictionary<ZDOID, BinarySearchDictionary<int, T>> map)
            {
                Name = name;
                Map = map;
            }

            /// <summary>
            /// Sizes the per-ZDO arrays for n ZDOs and empties the flat arrays logically; Keys and
            /// Values keep their capacity for the next save.
            /// </summary>
            internal void Prepare(int n)
            {
                Grow(ref Start, n);
                Grow(ref Count, n);
                Total = 0;
            }

            /// <summary>
            /// Runs on whichever RunAll thread claims it. It writes only this store's arrays and
            /// reads only its own live map.
            /// </summary>
            internal void Capture(WorldSnapshot s)
            {
                int n = s.Count;
                ZDOID[] ids = s.Ids;
                for (int i = 0; i < n; i++)
                {
                    // A ZDO absent from the map gets count 0, so Fill returns an empty list for
                    // it.
                    if (Map.TryGetValue(ids[i], out BinarySearchDictionary<int, T> bsd))
                    {
                        Append(i, bsd);
                    }
                    else
                    {
                        Count[i] = 0;
                    }
                }

                // Hook that lets ByteStore clone the arrays after all entries are copied.
                AfterCapture();
            }

            private void Append(int i, BinarySearchDictionary<int, T> bsd)
            {
                // A present key with a null dictionary stops the snapshot. The exception reaches
                // RunAll and then TakeSnapshot, which turns the world saver off.
                if (bsd == null)
                {
                    throw new InvalidOperationException(Name + ": null map for the dirty ZDO at " + i);
                }

                int len = Bsd<T>.Length(bsd);
                Start[i] = Total;
                // Start is set even for empty entries, so the range Fill reads is always well
                // formed.
                Count[i] = (ushort)len;
                if (len == 0)
                {
                    return;
                }

                int end = Total + len;
                // Grows by at least half plus 64, so many small appends rarely reallocate. From
                // 100 slots, needing 101, the new size is 100 + 50 + 64 = 214.
                if (Keys.Length < end)
                {
                    int size = Math.Max(end, Keys.Length + (Keys.Length >> 1) + 64);
                    Array.Resize(ref Keys, size);
                    Array.Resize(ref Values, size);
                }

                // Copies the first len slots of the dictionary's own arrays. Check showed them
                // sorted by key, so the flat copy keeps that key order for Fill.
                Array.Copy(Bsd<T>.Keys(bsd), 0, Keys, Total, len);
                Array.Copy(Bsd<T>.Values(bsd), 0, Values, Total, len);
                Total = end;
            }

            protected virtual void AfterCapture()
            {
            }

            /// <summary>
            /// Reference values are cleared up to Total so the pool drops its references. Value
            /// types hold nothing that needs releasing.
            /// </summary>
            internal virtual void Release()
            {
                if (!typeof(T).IsValueType)
                {
                    Array.Clear(Values, 0, Total);
                }
            }

            /// <summary>
            /// Refills list with ZDO i's pairs minus session-only keys. The list is the calling
            /// thread's reused one, so its contents last only until the next call on that thread.
            /// </summary>
            internal void Fill(int i, HashSet<int> session, List<KeyValuePair<int, T>> list)
            {
                list.Clear();
                int n = Count[i];
                if (n == 0)
                {
                    return;
                }

                for (int k = Start[i], end = Start[i] + n; k < end; k++)
                {
                    int key = Keys[k];
                    if (!session.Contains(key))
                    {
                        list.Add(new KeyValuePair<int, T>(key, Values[k]));
                    }
                }
            }

            /// <summary>
            /// Per entry: a 4-byte key plus the value's marshalled size, or one pointer for
            /// reference types. Ten floats give 10 × (4 + 4) = 80 bytes.
            /// </summary>
            internal virtual long Bytes()
            {
                return Total * (4L + (typeof(T).IsValueType ? Marshal.SizeOf(typeof(T)) : IntPtr.Size));
            }
        }

        // Byte arrays are mutable: the copy clones them.
        private sealed class ByteStore : Store<byte[]>
        {
            /// <summary>
            /// Sum of the cloned array lengths from the last capture, added to Bytes.
            /// </summary>
            private long _data;

            internal ByteStore(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> map)
                : base("bytes", map)
            {
            }

            /// <summary>
            /// Clones every captured byte array, so later changes to the game's arrays do not reach
            /// the save thread. Strings need no clone because they are immutable.
            /// </summary>
            protected override void AfterCapture()
            {
                long data = 0;
                for (int i = 0; i < Total; i++)
                {
                    byte[] b = Values[i];
                    if (b != null)
                    {
                        // Replacing in place keeps the copy's ordering; null entries stay null and
                        // add nothing to _data.
                        Values[i] = (byte[])b.Clone();
                        data += b.Length;
                    }
                }

                _data = data;
            }

            internal override long Bytes()
            {
                // A key and a pointer per entry, plus the cloned payload bytes.
                return Total * (4L + IntPtr.Size) + _data;
            }
        }

        private sealed class StringStore : Store<string>
        {
            internal StringStore(Dictionary<ZDOID, BinarySearchDictionary<int, string>> map)
                : base("strings", map)
            {
            }

            /// <summary>
            /// Counts two bytes per UTF-16 char and null strings as zero. For example, "abc" adds 6
            /// on top of the per-entry 4 + pointer.
            /// </summary>
            internal override long Bytes()
            {
                long bytes = Total * (4L + IntPtr.Size);
                for (int i = 0; i < Total; i++)
                {
                    bytes += (Values[i]?.Length ?? 0) * 2L;
                }

                return bytes;
            }
        }

        // Open-addressing ZDOID → position index, built only when the serve order leaves the snapshot's.
        private sealed class ZdoIndex
        {
            /// <summary>
            /// Linear-probing table. _slots holds position + 1 so that 0 means empty, _keys holds
            /// the ZDOID at the same slot, and _mask is size − 1 for a power-of-two size.
            /// </summary>
            private int _mask;
            private ZDOID[] _keys = Array.Empty<ZDOID>();
            private int[] _slots = Array.Empty<int>();

            /// <summary>
            /// Size is the smallest power of two that is at least 16 and at least 2n, which keeps
            /// the load at or below half: n = 100 gives 256, and n = 5 gives 16.
            /// </summary>
            internal void Reset(int n)
            {
                int size = 16;
                while (size < n * 2)
                {
                    size <<= 1;
                }

                // Reallocates only when the table is too small; otherwise it clears just the first
                // size slots. Stale _keys are never read, because a slot of 0 is treated as empty
                // first.
                if (_slots.Length < size)
                {
                    _slots = new int[size];
                    _keys = new ZDOID[size];
                }
                else
                {
                    Array.Clear(_slots, 0, size);
                }

                _mask = size - 1;
            }

            /// <summary>
            /// Mixes UserID and ID with two fixed multipliers and xors the high bits down, so ids
            /// that differ only in ID still spread over the table.
            /// </summary>
            private static int Hash(ZDOID id)
            {
                unchecked
                {
                    long h = id.UserID * -7046029254386353131L + id.ID * -4417276706812531889L;
                    return (int)(h ^ (long)((ulong)h >> 31));
                }
            }

            /// <summary>
            /// Probes from the hash slot until it finds an empty slot (stores the index and returns
            /// it) or the same id (returns the first index stored). The loop ends because the table
            /// is at most half full.
            /// </summary>
            internal int AddOrGet(ZDOID id, int index)
            {
                int at = Hash(id) & _mask;
                while (true)
                {
                    int slot = _slots[at];
                    if (slot == 0)
                    {
                        _slots[at] = index + 1;
                        _keys[at] = id;
                        return index;
                    }

                    if (_keys[at] == id)
                    {
                        return slot - 1;
                    }

                    // Wraps at the end: with size 16, slot 15 continues at slot 0.
                    at = (at + 1) & _mask;
                }
            }

            /// <summary>
            /// Same probe sequence as AddOrGet; reaching an empty slot proves the id was never
            /// added.
            /// </summary>
            internal int Find(ZDOID id)
            {
                int at = Hash(id) & _mask;
                while (true)
                {
                    int slot = _slots[at];
                    if (slot == 0)
                    {
                        return -1;
                    }

                    if (_keys[at] == id)
                    {
                        return slot - 1;
                    }

                    at = (at + 1) & _mask;
                }
            }
        }

        // The snapshot the game's save thread is served from.
        private static volatile WorldSnapshot s_active;
        /// <summary>
        /// One reusable snapshot. TakeSnapshot fills it each save, and it is dropped after a failed
        /// capture or when SaveSnapshot is switched off.
        /// </summary>
        private static WorldSnapshot s_pool;

        // Per prepared save on the main thread: how the patches act.
        private static bool s_armed;
        /// <summary>
        /// s_armed is set by BeforeZdoPrepareSave when this save should use the module. It is
        /// consumed by one of the two extra-prepare patches, and s_armedShadow selects the shadow
        /// path for an unverified version.
        /// </summary>
        private static bool s_armedShadow;
        /// <summary>
        /// Timestamp taken by the PrepareSave prefix; the finalizer turns it into LastPrepareMs.
        /// </summary>
        private static long s_prepareStart;
        private static double s_prepareExcludedMs; // SaveVerify work not counted in LastPrepareMs

        /// <summary>
        /// These thread fields let the SaveChunks and GetSaveData patches tell the module's own
        /// nested SaveChunks runs on the main thread apart from the game's real save.
        /// </summary>
        private static volatile Thread s_referenceThread; // SaveVerify's copy of the real save
        private static volatile Thread s_shadowThread;    // the shadow copy's SaveChunks
        private static volatile WorldSnapshot s_shadowSnap; // what the shadow save serves the module's own copy from
        /// <summary>
        /// Set by the reference or shadow run on the main thread and taken once, with
        /// Interlocked.Exchange, by AfterSaveChunks on the save thread.
        /// </summary>
        private static VerifyPending s_verifyWorld;

        /// <summary>
        /// The folder of files to compare, and whether they came from the shadow path. On the
        /// shadow path a mismatch does not fail the game's save.
        /// </summary>
        private sealed class VerifyPending
        {
            internal readonly string Dir;
            internal readonly bool Shadow;
            internal VerifyPending(string dir, bool shadow)
            {
                Dir = dir;
                Shadow = shadow;
            }
        }

        // Per-thread serve state: the cursor into the snapshot and the lists handed to the game's writer,
        // refilled on every call.
        [ThreadStatic] private static WorldSnapshot t_cursorOwner;
        /// <summary>
        /// Thread-static, so the game's save thread and a main-thread caller each keep their own
        /// cursor and their own lists.
        /// </summary>
        [ThreadStatic] private static int t_cursor;
        [ThreadStatic] private static ServeLists t_lists;

        /// <summary>
        /// One reused list per value type. The game's writer receives these instances, so they are
        /// overwritten by the next GetSaveData call on the same thread.
        /// </summary>
        private sealed class ServeLists
        {
            internal readonly List<KeyValuePair<int, float>> F = new List<KeyValuePair<int, float>>();
            internal readonly List<KeyValuePair<int, Vector3>> V = new List<KeyValuePair<int, Vector3>>();
            internal readonly List<KeyValuePair<int, Quaternion>> Q = new List<KeyValuePair<int, Quaternion>>();
            internal readonly List<KeyValuePair<int, int>> I = new List<KeyValuePair<int, int>>();
            internal readonly List<KeyValuePair<int, long>> L = new List<KeyValuePair<int, long>>();
            internal readonly List<KeyValuePair<int, string>> S = new List<KeyValuePair<int, string>>();
            internal readonly List<KeyValuePair<int, byte[]>> B = new List<KeyValuePair<int, byte[]>>();
        }

        /// <summary>
        /// World: ZDOExtraData.PrepareSave's full clones are replaced with a copy of the dirty ZDOs' data,
        /// which GetSaveData then serves to the save thread. Profile: Game.SavePlayerProfile's file write
        /// moves to a writer thread. On an unverified game version both only build their files beside the
        /// game's, with SaveVerify on.
        /// </summary>
        private static void Install(Harmony harmony)
        {
            // Install runs on the main thread, so its thread id becomes the reference for every
            // main-thread check.
            s_mainThreadId = Thread.CurrentThread.ManagedThreadId;
            try
            {
                // Version.CurrentVersion.ToString() is compared as exact text against the list.
                s_gameVersion = Version.CurrentVersion.ToString();
                s_versionOk = Array.IndexOf(VerifiedGameVersions, s_gameVersion) >= 0;
            }
            catch (Exception e)
            {
                s_versionOk = false;
                s_gameVersion = "? (" + e.Message + ")";
            }

            if (!s_versionOk)
            {
                EnginePlugin.Log.LogInfo(
                    "SaveSnapshot/ProfileSaveAsync: verified on game " + string.Join(", ", VerifiedGameVersions) + ", running " + s_gameVersion
                    + ": the game saves as it is; with SaveVerify on the module's files are only made and compared (rp_saveverify).");
            }

            try
            {
                // Both savers read this accessor. InstallWorld throws without it. For the profile
                // saver, SaveThreadAlive then returns false, so a done job is never held back
                // waiting for a world save.
                s_zSaveThread = AccessTools.FieldRefAccess<ZNet, Thread>("m_saveThread");
            }
            catch (Exception e)
            {
                s_zSaveThread = null;
                EnginePlugin.Log.LogWarning("SaveSnapshot/ProfileSaveAsync: ZNet.m_saveThread not found: " + e.Message);
            }

            // Each saver installs separately: one failing leaves the other in place, and the
            // failing one's ready flag stays false.
            try
            {
                InstallWorld(harmony);
                s_worldReady = true;
            }
            catch (Exception e)
            {
                EnginePlugin.Log.LogWarning("SaveSnapshot: left out (the game saves the world as it is): " + e.Message);
            }

            try
            {
                InstallProfile(harmony);
                s_profileReady = true;
            }
            catch (Exception e)
            {
                EnginePlugin.Log.LogWarning("ProfileSaveAsync: left out (the game saves the profile as it is): " + e.Message);
            }

            // Switching SaveSnapshot off while no save thread runs releases the active snapshot
            // and the pool at once; during a save, AfterSaveCleanup drops the pool once the save
            // ends.
            s_world.Switched += on =>
            {
                MaxPrepareMs = 0;
                if (!on && !SaveThreadAlive())
                {
                    // Snapshot away: a running save keeps what it holds and returns it after the save.
                    ReleaseActive();
                    s_pool = null;
                }
            };

            // Switching ProfileSaveAsync off drops the map buffers only when no job is in flight;
            // otherwise they are kept until a later switch.
            s_profile.Switched += on =>
            {
                MaxProfileMainMs = MaxFlushWaitMs = MaxProfileFinishMs = 0;
                if (!on && s_job == null)
                {
                    DropProfileBuffers();
                }
            };

            // Any SaveVerify switch resets the maximums, so the next figures reflect the new
            // setting alone.
            s_verify.Switched += on => MaxPrepareMs = MaxProfileMainMs = MaxProfileFinishMs = 0;
        }

        /// <summary>
        /// Counters that other threads write are reset with Interlocked.Exchange; the double maxima
        /// and reference times are plain stores.
        /// </summary>
        public static void ResetCounters()
        {
            MaxPrepareMs = VerifyWorldRefMs = 0;
            Interlocked.Exchange(ref WorldSnapshots, 0);
            Interlocked.Exchange(ref WorldFallbacks, 0);
            Interlocked.Exchange(ref WorldErrors, 0);
            Interlocked.Exchange(ref ServeCalls, 0);
            Interlocked.Exchange(ref ServeMisses, 0);
            Interlocked.Exchange(ref WorldShadows, 0);
            MaxProfileMainMs = MaxFlushWaitMs = MaxProfileFinishMs = 0;
            VerifyProfileRefMs = 0;
            Interlocked.Exchange(ref ProfileAsyncSaves, 0);
            Interlocked.Exchange(ref ProfileFallbacks, 0);
            Interlocked.Exchange(ref ProfileErrors, 0);
            Interlocked.Exchange(ref ProfileFlushWaits, 0);
            Interlocked.Exchange(ref ProfileShadows, 0);
            Interlocked.Exchange(ref VerifyWorldRuns, 0);
            Interlocked.Exchange(ref VerifyWorldFiles, 0);
            Interlocked.Exchange(ref VerifyWorldMismatches, 0);
            Interlocked.Exchange(ref VerifyWorldBytes, 0);
            Interlocked.Exchange(ref VerifyProfileRuns, 0);
            Interlocked.Exchange(ref VerifyProfileMismatches, 0);
            Interlocked.Exchange(ref VerifyMapMismatches, 0);
        }

        /// <summary>
        /// True only while a snapshot is published and the game's save thread is alive.
        /// </summary>
        public static bool WorldSnapshotActive => s_active != null && SaveThreadAlive();
        public static bool ProfileSaving => s_job != null;

        /// <summary>
        /// Returns false when there is no ZNet or the accessor was not found, so callers treat that
        /// as no save running. The cast to object skips Unity's overloaded equality and tests only
        /// for a null reference.
        /// </summary>
        private static bool SaveThreadAlive()
        {
            ZNet net = ZNet.instance;
            if ((object)net == null || s_zSaveThread == null)
            {
                return false;
            }

            Thread t = s_zSaveThread(net);
            return t != null && t.IsAlive;
        }

        // ================================= setup =================================

        private static T StaticField<T>(Type type, string name) where T : class
        {
            // Throws MissingFieldException when the field is absent or its value is null or of
            // another type; InstallWorld lets that leave the world saver out.
            FieldInfo field = AccessTools.Field(type, name) ?? throw new MissingFieldException(type.Name, name);
            return field.GetValue(null) as T ?? throw new MissingFieldException(type.Name, name + " (null or other type)");
        }

        private static MethodInfo Need(MethodInfo m, string what)
        {
            // The message names the missing method. Any caller in an install path then leaves its
            // saver out.
            return m ?? throw new MissingMethodException(what + " not found (game update?)");
        }

        private static void InstallWorld(Harmony harmony)
        {
            // Resolves every game field and method the world saver touches, and checks the
            // layouts, before any patch is applied. A missing piece therefore throws with nothing
            // patched.
            Type zep = typeof(ZDOExtraData);
            s_floats = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, float>>>(zep, "s_floats");
            s_vec3 = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>>(zep, "s_vec3");
            s_quats = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>>(zep, "s_quats");
            s_ints = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, int>>>(zep, "s_ints");
            s_longs = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, long>>>(zep, "s_longs");
            s_strings = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, string>>>(zep, "s_strings");
            s_byteArrays = StaticField<Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>>(zep, "s_byteArrays");
            s_connHash = StaticField<Dictionary<ZDOID, ZDOConnectionHashData>>(zep, "s_connectionsHashData");
            s_sessionOnly = StaticField<HashSet<int>>(zep, "s_sessionOnly");
            // RegenerateConnectionHashData is static and takes no parameters, so it binds directly
            // to an Action.
            s_regenerate = (Action)Delegate.CreateDelegate(typeof(Action),
                Need(AccessTools.DeclaredMethod(zep, "RegenerateConnectionHashData", Type.EmptyTypes), "ZDOExtraData.RegenerateConnectionHashData"));

            // The order matches s_vanillaSaveFields' use in VanillaClones: index 0 is floats and
            // index 7 is connections. BeforeGetSaveData tests index 0 to see whether this save
            // took the game's clones.
            string[] names =
            {
                "s_saveFloats", "s_saveVec3s", "s_saveQuats", "s_saveInts",
                "s_saveLongs", "s_saveStrings", "s_saveByteArrays", "s_saveConnections",
            };
            s_vanillaSaveFields = new FieldInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                s_vanillaSaveFields[i] = AccessTools.Field(zep, names[i]) ?? throw new MissingFieldException("ZDOExtraData", names[i]);
            }

            // The save-data object's type is read from the field, so its nested type needs no name
            // here.
            s_saveDataField = AccessTools.Field(typeof(ZDOMan), "m_saveData") ?? throw new MissingFieldException("ZDOMan", "m_saveData");
            s_objectsByChunkField = AccessTools.Field(s_saveDataField.FieldType, "m_objectsByChunk");
            // The chunk list type must match exactly, because SaveChunksOf casts the field's value
            // to it.
            if (s_objectsByChunkField == null || s_objectsByChunkField.FieldType != typeof(List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>))
            {
                throw new MissingFieldException("ZDOMan.SaveData", "m_objectsByChunk");
            }

            try
            {
                // If building the typed field ref throws, the catch reads the field through
                // FieldInfo instead.
                var saveDataRef = AccessTools.FieldRefAccess<ZDOMan, object>(s_saveDataField);
                s_saveDataOf = man => saveDataRef(man);
            }
            catch
            {
                FieldInfo f = s_saveDataField;
                s_saveDataOf = man => f.GetValue(man);
            }

            // Set back to null after each nested SaveChunks run by VerifyWorldReference and
            // ShadowWorld, before the real save starts.
            s_mappingCurrentField = AccessTools.Field(typeof(ZDOMan), "m_chunkSaveMappingCurrent")
                ?? throw new MissingFieldException("ZDOMan", "m_chunkSaveMappingCurrent");
            // The world saver needs the save-thread accessor for WorldBlocker and for releasing
            // snapshots.
            if (s_zSaveThread == null)
            {
                throw new MissingFieldException("ZNet", "m_saveThread");
            }

            // The copies read BinarySearchDictionary's own arrays: check their layout once; any other
            // layout leaves the module out.
            Bsd<float>.Check();
            Bsd<Vector3>.Check();
            Bsd<Quaternion>.Check();
            Bsd<int>.Check();
            Bsd<long>.Check();
            Bsd<string>.Check();
            Bsd<byte[]>.Check();

            // Every method here is either patched or called by the module and is listed in
            // s_worldMethods, so a foreign patch or hook on any of them stops the saver.
            MethodInfo prepare = Need(AccessTools.DeclaredMethod(typeof(ZDOMan), "PrepareSave", Type.EmptyTypes), "ZDOMan.PrepareSave");
            MethodInfo saveChunks = Need(AccessTools.DeclaredMethod(typeof(ZDOMan), "SaveChunks", new[] { typeof(string), typeof(FileHelpers.FileSource) }), "ZDOMan.SaveChunks");
            MethodInfo cleanup = Need(AccessTools.DeclaredMethod(typeof(ZDOMan), "SaveCleanup", Type.EmptyTypes), "ZDOMan.SaveCleanup");
            MethodInfo extraPrepare = Need(AccessTools.DeclaredMethod(zep, "PrepareSave", Type.EmptyTypes), "ZDOExtraData.PrepareSave");
            MethodInfo getSave = Need(AccessTools.DeclaredMethod(zep, "GetSaveData"), "ZDOExtraData.GetSaveData");
            MethodInfo clearSave = Need(AccessTools.DeclaredMethod(zep, "ClearSave", Type.EmptyTypes), "ZDOExtraData.ClearSave");
            MethodInfo zdoSave = Need(AccessTools.DeclaredMethod(typeof(ZDO), "Save", new[] { typeof(ZPackage) }), "ZDO.Save");
            MethodInfo saveWorld = Need(AccessTools.DeclaredMethod(typeof(ZNet), "SaveWorld", new[] { typeof(bool) }), "ZNet.SaveWorld");
            MethodInfo saveWorldThread = Need(AccessTools.DeclaredMethod(typeof(ZNet), "SaveWorldThread", Type.EmptyTypes), "ZNet.SaveWorldThread");
            s_worldMethods = new MethodBase[] { saveWorld, saveWorldThread, prepare, saveChunks, cleanup, extraPrepare, getSave, clearSave, zdoSave };

            Type mt = typeof(SaveSnapshotModule);
            // The SaveCleanup postfix releases the snapshot; Priority.Last runs it after other
            // postfixes.
            harmony.Patch(cleanup, postfix: new HarmonyMethod(mt, nameof(AfterSaveCleanup), null) { priority = Priority.Last });
            // The GetSaveData prefix runs at the lowest priority, so it sees __runOriginal as set
            // by any earlier prefix and answers only when none has skipped the game's method.
            harmony.Patch(getSave, new HarmonyMethod(mt, nameof(BeforeGetSaveData), null) { priority = Priority.Last });
            // The postfix compares the verify files and may turn the result to false; the
            // finalizer records a failed save that was served from a snapshot.
            harmony.Patch(saveChunks, postfix: new HarmonyMethod(mt, nameof(AfterSaveChunks), null) { priority = Priority.Last },
                finalizer: new HarmonyMethod(mt, nameof(SaveChunksFinalizer), null) { priority = Priority.Last });
            // The prefix replaces the game's clones; the postfix builds the shadow copy after the
            // game's clones exist.
            harmony.Patch(extraPrepare, new HarmonyMethod(mt, nameof(BeforeExtraPrepareSave), null) { priority = Priority.Last },
                new HarmonyMethod(mt, nameof(AfterExtraPrepareSave), null) { priority = Priority.Last });
            // The PrepareSave prefix runs first, so this save is armed before other prefixes. The
            // finalizer disarms and records timing even when PrepareSave throws.
            harmony.Patch(prepare, new HarmonyMethod(mt, nameof(BeforeZdoPrepareSave), null) { priority = Priority.First },
                finalizer: new HarmonyMethod(mt, nameof(ZdoPrepareSaveFinalizer), null) { priority = Priority.Last });
        }

        /// <summary>
        /// Exchange makes taking and clearing atomic, so two callers cannot both release the same
        /// snapshot.
        /// </summary>
        private static void ReleaseActive()
        {
            WorldSnapshot snap = Interlocked.Exchange(ref s_active, null);
            snap?.Release();
        }

        // ============================ patched world save ============================

        private static void BeforeZdoPrepareSave()
        {
            // Per-save state is reset first, so leftovers from a previous save cannot arm this
            // one.
            s_prepareStart = Stopwatch.GetTimestamp();
            s_prepareExcludedMs = 0;
            s_armed = s_armedShadow = false;
            s_verifyWorld = null;
            // A snapshot kept from a save whose thread has ended is released here as well as in
            // SaveCleanup.
            if (!SaveThreadAlive())
            {
                ReleaseActive();
            }

            if (!s_worldReady || !s_world.On)
            {
                return;
            }

            // A blocker names why this save goes the game's way. It is counted every time but
            // logged only when the state text changes.
            string blocker = WorldBlocker();
            if (blocker != null)
            {
                SetState(ref s_worldState, "standing down: " + blocker, "SaveSnapshot");
                WorldFallbacks++;
                LastWorldFallback = blocker;
                return;
            }

            // An unverified version reaches this point only with SaveVerify on, because
            // WorldBlocker refuses otherwise. The game then saves, and the module's copy runs as a
            // shadow.
            s_armed = true;
            s_armedShadow = !s_versionOk;
            SetState(ref s_worldState, s_armedShadow
                ? "shadow (game " + s_gameVersion + " not verified: the game saves, the module's copy is compared)" : "active", "SaveSnapshot");
        }

        /// <summary>
        /// Returning __exception leaves any exception from PrepareSave as it was. The armed flags
        /// are cleared, so a later ZDOExtraData.PrepareSave outside this save is left alone.
        /// </summary>
        private static Exception ZdoPrepareSaveFinalizer(Exception __exception)
        {
            s_armed = s_armedShadow = false;
            // Max(0, …) keeps the figure from going negative.
            LastPrepareMs = Math.Max(0, Ms(s_prepareStart) - s_prepareExcludedMs);
            MaxPrepareMs = Math.Max(MaxPrepareMs, LastPrepareMs);
            return __exception;
        }

        /// <summary>
        /// Checks in order: an earlier failure, an unverified version without SaveVerify, no world,
        /// non-local storage, a running save thread, then other patchers. The first hit is returned
        /// as the reason.
        /// </summary>
        private static string WorldBlocker()
        {
            if (s_worldFailed)
            {
                return "an earlier world save of the module failed this session";
            }

            if (!s_versionOk && !s_verify.On)
            {
                return "game " + s_gameVersion + " not verified";
            }

            ZNet net = ZNet.instance;
            if (net == null || ZNet.World == null || ZDOMan.instance == null)
            {
                return "no world";
            }

            if (ZNet.World.m_fileSource != FileHelpers.FileSource.Local || !FileHelpers.LocalStorageSupportedAndAllowed)
            {
                return "world save is not local (" + ZNet.World.m_fileSource + ")";
            }

            // s_zSaveThread is non-null here, because InstallWorld throws without it and
            // s_worldReady then stays false.
            Thread t = s_zSaveThread(net);
            if (t != null && t.IsAlive)
            {
                return "a save thread is still running";
            }

            // Harmony patches are checked first, then MonoMod detours and IL hooks on the same
            // methods.
            string foreign = ForeignPatch(s_worldMethods) ?? ForeignDetour(s_worldMethods);
            if (foreign != null)
            {
                return "patched by " + foreign;
            }

            return null;
        }

        /// <summary>
        /// Returns ZDOMan's prepared chunk list and its save-data object. Any reflection failure
        /// gives null, which callers treat as a save that is not prepared.
        /// </summary>
        private static List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> SaveChunksOf(out object saveData)
        {
            saveData = null;
            try
            {
                ZDOMan man = ZDOMan.instance;
                saveData = man != null ? s_saveDataOf(man) : null;
                return saveData != null ? (List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>)s_objectsByChunkField.GetValue(saveData) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Largest entry count among the seven extra-data maps, used as a rough world size for the
        /// one-CPU rule.
        /// </summary>
        private static int LargestMap()
        {
            return Math.Max(Math.Max(Math.Max(s_floats.Count, s_vec3.Count), Math.Max(s_quats.Count, s_ints.Count)),
                Math.Max(Math.Max(s_longs.Count, s_strings.Count), s_byteArrays.Count));
        }

        /// <summary>
        /// In place of ZDOExtraData.PrepareSave's full clones: copy only the dirty ZDOs' extra data, which
        /// the save thread is then served from.
        /// </summary>
        private static bool BeforeExtraPrepareSave(bool __runOriginal)
        {
            // Stands aside when another prefix skipped the game's method, when this save is not
            // armed, or on the shadow path, which the postfix handles.
            if (!__runOriginal || !s_armed || s_armedShadow)
            {
                return true;
            }

            // Consumed here, so this save's path is decided once.
            s_armed = false;
            var chunks = SaveChunksOf(out object saveData);
            if (chunks == null)
            {
                s_worldFailed = true;
                WorldErrors++;
                Report(LogLevel.Error, "SaveSnapshot: ZDOMan.m_saveData is not prepared; this save and the rest of the session use the game's path.");
                return true;
            }

            int dirty = 0;
            foreach (var chunk in chunks)
            {
                dirty += chunk.Item2.Count;
            }

            // With one CPU and no SaveVerify, copying a large share of the world costs about what
            // the game's clone does. For example, 6000 dirty ZDOs against a largest map of 10000
            // meet 0.5 × 10000 = 5000, so the game clones.
            if (!s_verify.On && s_cpus <= 1 && dirty > 0)
            {
                int big = LargestMap();
                if (dirty >= OneCpuDirtyShare * big)
                {
                    WorldFallbacks++;
                    LastWorldFallback = string.Format("one CPU and {0} dirty ZDOs of ~{1}: the game's full clone is as cheap", dirty, big);
                    return true;
                }
            }

            // Runs ZDOExtraData.RegenerateConnectionHashData before the copy reads s_connHash.
            s_regenerate();
            WorldSnapshot snap = TakeSnapshot(chunks, saveData);
            // A failed capture has already turned the saver off. The game's clones are made here
            // because returning false skips the game's PrepareSave.
            if (snap == null)
            {
                VanillaClones();
                return false;
            }

            WorldSnapshots++;
            // Published before SaveChunks starts; the save thread reads it through the volatile
            // field.
            s_active = snap;
            // The reference run is synchronous on the main thread, and its time is subtracted from
            // LastPrepareMs.
            if (s_verify.On)
            {
                long t = Stopwatch.GetTimestamp();
                VerifyWorldReference();
                VerifyWorldRefMs = Ms(t);
                s_prepareExcludedMs += VerifyWorldRefMs;
            }

            // Skips the game's ZDOExtraData.PrepareSave: no clones are made, and GetSaveData is
            // served from the snapshot.
            return false;
        }

        /// <summary>
        /// Shadow path only. The game's clones already exist and will be saved; the module's copy
        /// is taken, saved into the verify folder by a nested SaveChunks, and released at once.
        /// </summary>
        private static void AfterExtraPrepareSave()
        {
            if (!s_armed || !s_armedShadow)
            {
                return;
            }

            s_armed = s_armedShadow = false;
            var chunks = SaveChunksOf(out object saveData);
            if (chunks == null)
            {
                Report(LogLevel.Warning, "SaveVerify (shadow): ZDOMan.m_saveData is not prepared, nothing to compare.");
                return;
            }

            long t = Stopwatch.GetTimestamp();
            WorldSnapshot snap = TakeSnapshot(chunks, saveData);
            if (snap == null)
            {
                return;
            }

            WorldShadows++;
            try
            {
                ShadowWorld(snap);
            }
            finally
            {
                // Released in finally, so the pooled arrays drop the game's references even when
                // the shadow save throws.
                snap.Release();
                VerifyWorldRefMs = Ms(t);
                s_prepareExcludedMs += VerifyWorldRefMs;
            }
        }

        /// <summary>
        /// Any capture exception marks the world saver failed, drops the pool and returns null. On
        /// success, the Last* figures describe this copy.
        /// </summary>
        private static WorldSnapshot TakeSnapshot(List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks, object saveData)
        {
            long t = Stopwatch.GetTimestamp();
            WorldSnapshot snap;
            try
            {
                // Reuse is possible because BeforeZdoPrepareSave released the previous snapshot
                // unless a save thread was still running, and WorldBlocker stands down in that
                // case.
                snap = s_pool ?? (s_pool = new WorldSnapshot());
                snap.Capture(chunks, Parallel);
            }
            catch (Exception e)
            {
                s_worldFailed = true;
                WorldErrors++;
                // Release clears whatever references the partial copy took before the pool is
                // dropped.
                s_pool?.Release();
                s_pool = null;
                Report(LogLevel.Error, "SaveSnapshot: snapshot failed, this save and the rest of the session use the game's path: " + e);
                return null;
            }

            snap.SaveData = saveData;
            LastCaptureMs = Ms(t);
            LastZdos = snap.Count;
            LastChunks = snap.Chunks;
            LastBytes = snap.Bytes;
            LastThreads = snap.Threads;
            return snap;
        }

        /// <summary>
        /// Grows to at least n, and by at least half. Length 100 asked for 120 becomes 150; asked
        /// for 200 it becomes 200. Contents are not kept, so callers refill the array afterwards.
        /// </summary>
        private static void Grow<T>(ref T[] a, int n)
        {
            if (a.Length < n)
            {
                a = new T[Math.Max(n, a.Length + (a.Length >> 1))];
            }
        }

        /// <summary>
        /// Runs the tasks on the calling thread, helped by pool threads when <paramref name="parallel"/>;
        /// returns the number of threads that took part.
        /// </summary>
        private static int RunAll(Action[] tasks, bool parallel)
        {
            // Helpers are capped at one less than the task count and one less than the CPU count.
            // Eight tasks on four CPUs give three pool helpers plus the caller.
            int n = tasks.Length;
            int helpers = parallel ? Math.Min(n - 1, Math.Max(0, s_cpus - 1)) : 0;
            if (helpers <= 0)
            {
                for (int i = 0; i < n; i++)
                {
                    tasks[i]();
                }

                return 1;
            }

            // next is the shared task cursor. Each worker claims index ++next until it passes n,
            // so every task runs exactly once.
            int next = -1;
            // pending counts unfinished tasks; the worker that finishes the last one sets done.
            int pending = n;
            int used = 1;
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                void Work(bool pool)
                {
                    // A pool thread adds itself to used only when it claims a task, so a helper
                    // that starts late and finds nothing is not reported.
                    bool counted = false;
                    int i;
                    while ((i = Interlocked.Increment(ref next)) < n)
                    {
                        if (pool && !counted)
                        {
                            counted = true;
                            Interlocked.Increment(ref used);
                        }

                        try
                        {
                            tasks[i]();
                        }
                        catch (Exception e)
                        {
                            // Keeps the first exception. The remaining tasks still run, so pending
                            // reaches zero and the caller's wait ends.
                            Interlocked.CompareExchange(ref error, e, null);
                        }

                        if (Interlocked.Decrement(ref pending) == 0)
                        {
                            done.Set();
                        }
                    }
                }

                // UnsafeQueueUserWorkItem does not flow the execution context. A queueing failure
                // only means fewer helpers, since the caller itself works through every remaining
                // task.
                WaitCallback callback = _ => Work(true);
                for (int k = 0; k < helpers; k++)
                {
                    try
                    {
                        ThreadPool.UnsafeQueueUserWorkItem(callback, null);
                    }
                    catch
                    {
                        break;
                    }
                }

                // The caller works too, so the wait ends even if no helper ever starts.
                Work(false);
                done.Wait();
            }

            // Thrown only after done is set, so no helper is still writing into the stores.
            if (error != null)
            {
                throw new InvalidOperationException("snapshot copy failed: " + error.Message, error);
            }

            return used;
        }

        /// <summary>
        /// The game's full clones, as ZDOExtraData.PrepareSave makes them.
        /// </summary>
        private static void VanillaClones()
        {
            // Used on two paths: after a failed capture, because the game's PrepareSave was
            // skipped and the save thread needs clones, and for the SaveVerify reference run.
            s_vanillaSaveFields[0].SetValue(null, ZDOHelper.Clone(s_floats));
            s_vanillaSaveFields[1].SetValue(null, ZDOHelper.Clone(s_vec3));
            s_vanillaSaveFields[2].SetValue(null, ZDOHelper.Clone(s_quats));
            s_vanillaSaveFields[3].SetValue(null, ZDOHelper.Clone(s_ints));
            s_vanillaSaveFields[4].SetValue(null, ZDOHelper.Clone(s_longs));
            s_vanillaSaveFields[5].SetValue(null, ZDOHelper.Clone(s_strings));
            s_vanillaSaveFields[6].SetValue(null, ZDOHelper.Clone(s_byteArrays));
            s_vanillaSaveFields[7].SetValue(null, ZDOHelper.Clone(s_connHash));
        }

        private static void ClearVanillaClones()
        {
            // All eight fields go back to null, so the save thread's index-0 test in
            // BeforeGetSaveData serves from the snapshot.
            foreach (FieldInfo f in s_vanillaSaveFields)
            {
                f.SetValue(null, null);
            }
        }

        private static string VerifyRoot()
        {
            // Verify files go under the local save data folder, whatever the world's own file
            // source is.
            return Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + "/rp_saveverify";
        }

        private static void ResetDir(string dir)
        {
            // Deletes files only, not subfolders, then makes sure the folder exists.
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    File.Delete(file);
                }
            }

            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// SaveVerify: the game's own SaveChunks from its full clones into the verify folder, compared
        /// after the real save.
        /// </summary>
        private static void VerifyWorldReference()
        {
            // Cleared first, so a failed reference leaves nothing for AfterSaveChunks to compare.
            s_verifyWorld = null;
            string dir = VerifyRoot() + "/world/";
            ZDOMan man = ZDOMan.instance;
            try
            {
                ResetDir(dir);
                VanillaClones();
                // Marks this thread so GetSaveData and the SaveChunks patches let the game's code
                // run unchanged for this nested run from the clones.
                s_referenceThread = Thread.CurrentThread;
                if (man.SaveChunks(dir, FileHelpers.FileSource.Local))
                {
                    s_verifyWorld = new VerifyPending(dir, false);
                }
                else
                {
                    Report(LogLevel.Warning, "SaveVerify: the game's reference SaveChunks reported a failure, nothing to compare.");
                }
            }
            catch (Exception e)
            {
                Report(LogLevel.Warning, "SaveVerify: reference world save failed: " + e.Message);
            }
            finally
            {
                s_referenceThread = null;
                // Cleared in finally, so the real save, served from the snapshot, does not find
                // the clones.
                ClearVanillaClones();
                s_mappingCurrentField.SetValue(man, null);
            }
        }

        /// <summary>
        /// Unverified game version: the module's copy is saved into the verify folder and compared with
        /// the game's save after it.
        /// </summary>
        private static void ShadowWorld(WorldSnapshot snap)
        {
            s_verifyWorld = null;
            string dir = VerifyRoot() + "/world/";
            ZDOMan man = ZDOMan.instance;
            try
            {
                ResetDir(dir);
                // s_shadowSnap is served only to the thread named in s_shadowThread, so the game's
                // real save on its own thread keeps using the game's clones.
                s_shadowSnap = snap;
                s_shadowThread = Thread.CurrentThread;
                if (man.SaveChunks(dir, FileHelpers.FileSource.Local))
                {
                    s_verifyWorld = new VerifyPending(dir, true);
                }
                else
                {
                    Report(LogLevel.Warning, "SaveVerify (shadow): the module's world copy reported a failure, nothing to compare.");
                }
            }
            catch (Exception e)
            {
                Report(LogLevel.Warning, "SaveVerify (shadow): the module's world copy failed: " + e.Message);
            }
            finally
            {
                s_shadowThread = null;
                s_shadowSnap = null;
                s_mappingCurrentField.SetValue(man, null);
            }
        }

        /// <summary>
        /// ZDOExtraData.GetSaveData for the save thread: a ZDO of the snapshot gets its lists from the
        /// copy, without the session-only keys.
        /// </summary>
        private static bool BeforeGetSaveData(bool __runOriginal, ZDOID zid,
            ref List<KeyValuePair<int, float>> floats, ref List<KeyValuePair<int, Vector3>> vec3s, ref List<KeyValuePair<int, Quaternion>> quats,
            ref List<KeyValuePair<int, int>> ints, ref List<KeyValuePair<int, long>> longs, ref List<KeyValuePair<int, string>> strings,
            ref List<KeyValuePair<int, byte[]>> byteArray, ref ZDOConnectionHashData connectionData)
        {
            // Another prefix already answered, so this prefix leaves the call alone.
            if (!__runOriginal)
            {
                return true;
            }

            Thread t = Thread.CurrentThread;
            // The shadow run is matched by thread identity, because the main thread runs it
            // synchronously inside PrepareSave.
            bool shadow = ReferenceEquals(t, s_shadowThread);
            WorldSnapshot snap;
            if (shadow)
            {
                snap = s_shadowSnap;
                if (snap == null)
                {
                    return true;
                }
            }
            else
            {
                snap = s_active;
                // With no snapshot, or during the reference run, the game's clones answer.
                if (snap == null || ReferenceEquals(t, s_referenceThread))
                {
                    return true;
                }

                ZDOMan man = ZDOMan.instance;
                // A snapshot made for another prepared save is never served, because its ZDOs
                // would not match this save's.
                if (man == null || s_saveDataOf(man) != snap.SaveData)
                {
                    return true;
                }
            }

            int i = snap.Locate(zid);
            // The per-thread lists are created on the first call on each thread.
            ServeLists lists = t_lists ??= new ServeLists();
            if (i < 0)
            {
                if (!shadow)
                {
                    // If this save took the game's clones after a failed capture, the game's
                    // method can answer from them.
                    if (s_vanillaSaveFields[0].GetValue(null) != null)
                    {
                        return true; // this save already took the game's full clones
                    }

                    ZNet net = ZNet.instance;
                    Thread zs = (object)net != null ? s_zSaveThread(net) : null;
                    // Only the main thread outside the save thread gets live data; any other
                    // caller asking for a ZDO the snapshot lacks fails below.
                    if (t.ManagedThreadId == s_mainThreadId && !ReferenceEquals(t, zs))
                    {
                        // Asked on the main thread, outside the save thread, for a ZDO the snapshot lacks:
                        // served live, with the session-only keys left out.
                        HashSet<int> session = s_sessionOnly;
                        FillLive(s_floats, zid, session, lists.F);
                        FillLive(s_vec3, zid, session, lists.V);
                        FillLive(s_quats, zid, session, lists.Q);
                        FillLive(s_ints, zid, session, lists.I);
                        FillLive(s_longs, zid, session, lists.L);
                        FillLive(s_strings, zid, session, lists.S);
                        FillLive(s_byteArrays, zid, session, lists.B);
                        floats = lists.F;
                        vec3s = lists.V;
                        quats = lists.Q;
                        ints = lists.I;
                        longs = lists.L;
                        strings = lists.S;
                        byteArray = lists.B;
                        connectionData = s_connHash.TryGetValue(zid, out var live) ? live : null;
                        return false;
                    }
                }

                // Sets s_worldFailed before throwing, so SaveChunksFinalizer does not report it
                // again and later saves take the game's path.
                s_worldFailed = true;
                WorldErrors++;
                throw new InvalidOperationException(string.Format(
                    "SaveSnapshot: ZDO {0} is not in the save snapshot; this save fails (old save kept) and the next one is the game's.", zid));
            }

            Interlocked.Increment(ref ServeCalls);
            HashSet<int> s = snap.Session;
            snap.F.Fill(i, s, lists.F);
            snap.V.Fill(i, s, lists.V);
            snap.Q.Fill(i, s, lists.Q);
            snap.I.Fill(i, s, lists.I);
            snap.L.Fill(i, s, lists.L);
            snap.S.Fill(i, s, lists.S);
            snap.B.Fill(i, s, lists.B);
            floats = lists.F;
            vec3s = lists.V;
            quats = lists.Q;
            ints = lists.I;
            longs = lists.L;
            strings = lists.S;
            byteArray = lists.B;
            // Connections come from the references taken at capture.
            connectionData = snap.Conns[i];
            return false;
        }

        private static void FillLive<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> map, ZDOID zid,
            HashSet<int> session, List<KeyValuePair<int, T>> list)
        {
            // Enumerates the live dictionary on the main thread and drops session-only keys, as
            // Store.Fill does.
            list.Clear();
            if (!map.TryGetValue(zid, out BinarySearchDictionary<int, T> dict))
            {
                return;
            }

            foreach (KeyValuePair<int, T> pair in dict)
            {
                if (!session.Contains(pair.Key))
                {
                    list.Add(pair);
                }
            }
        }

        private static void AfterSaveCleanup()
        {
            // The save is over: the snapshot goes back to the pool, and with the feature off the
            // pool itself is dropped.
            ReleaseActive();
            if (!s_world.On)
            {
                s_pool = null;
            }
        }

        private static void SaveChunksFinalizer(bool __result, Exception __exception)
        {
            Thread t = Thread.CurrentThread;
            // Ignores the module's own nested runs and any save made without a snapshot.
            if (ReferenceEquals(t, s_referenceThread) || ReferenceEquals(t, s_shadowThread) || s_active == null)
            {
                return;
            }

            // Success leaves nothing to do. The finalizer returns void, so any exception stays as
            // it was.
            if (__exception == null && __result)
            {
                return;
            }

            // Already reported by the serve miss or the verify compare that set the flag.
            if (s_worldFailed)
            {
                return;
            }

            s_worldFailed = true;
            WorldErrors++;
            Report(LogLevel.Error, "SaveSnapshot: a world save served from the snapshot failed ("
                + (__exception != null ? __exception.Message : "SaveChunks returned false")
                + "); the game keeps the previous save, and the rest of the session uses the game's path.");
        }

        /// <summary>
        /// After the real SaveChunks: compare the SaveVerify files with what the game wrote; a difference
        /// fails a non-shadow save.
        /// </summary>
        private static void AfterSaveChunks(string path, ref bool __result)
        {
            Thread t = Thread.CurrentThread;
            if (ReferenceEquals(t, s_referenceThread) || ReferenceEquals(t, s_shadowThread))
            {
                return; // the module's own copies
            }

            // Taken once with Exchange, so a pending compare is used by exactly one real save.
            VerifyPending pending = Interlocked.Exchange(ref s_verifyWorld, null);
            if (pending == null)
            {
                return;
            }

            string what = pending.Shadow ? "SaveVerify (shadow)" : "SaveVerify";
            // No compare when the real save failed, because its files may be missing or partial.
            if (!__result)
            {
                Report(LogLevel.Warning, what + ": the world save failed, nothing compared.");
                return;
            }

            try
            {
                int files = 0, differ = 0;
                long bytes = 0;
                List<string> kept = new List<string>();
                foreach (string file in Directory.GetFiles(pending.Dir))
                {
                    string name = Path.GetFileName(file);
                    // A file ending in .chunks is compared with path plus
                    // MainChunksFileName(false); any other file with path plus its own name.
                    string theirs = path + (name.EndsWith(".chunks", StringComparison.Ordinal) ? SaveSystem.MainChunksFileName(false) : name);
                    byte[] ours = File.ReadAllBytes(file);
                    byte[] real = File.Exists(theirs) ? File.ReadAllBytes(theirs) : null;
                    files++;
                    bytes += ours.Length;
                    // FirstDifference compares up to the shorter length. A real file that is equal
                    // but longer is caught below as a difference at ours.Length: ours 100 bytes,
                    // real 120 bytes equal for 100, gives at = 100.
                    int at = FirstDifference(ours, 0, ours.Length, real);
                    if (at < 0 && real != null && real.Length != ours.Length)
                    {
                        at = ours.Length;
                    }

                    if (at >= 0)
                    {
                        differ++;
                        // At most eight details go into the log line.
                        if (kept.Count < 8)
                        {
                            kept.Add(real == null ? name + ": missing in the real save"
                                : string.Format("{0}: {1} vs {2} bytes, first difference at {3}", name, ours.Length, real.Length, at));
                        }
                    }
                }

                Interlocked.Increment(ref VerifyWorldRuns);
                Interlocked.Add(ref VerifyWorldFiles, files);
                Interlocked.Add(ref VerifyWorldMismatches, differ);
                Interlocked.Add(ref VerifyWorldBytes, bytes);
                LastVerify = string.Format("world{0}: {1} files, {2} bytes, {3} different", pending.Shadow ? " (shadow)" : "", files, bytes, differ);
                if (differ == 0)
                {
                    // Identical: the verify folder is removed.
                    Directory.Delete(pending.Dir, true);
                    Report(LogLevel.Info, what + ": " + LastVerify + " (byte-identical to the game's).");
                }
                else
                {
                    // Any difference stops the module's world saver for the session, the shadow
                    // included.
                    s_worldFailed = true;
                    if (!pending.Shadow)
                    {
                        // For a save served from the snapshot, a false result makes SaveChunks
                        // report failure to its caller.
                        __result = false;
                    }

                    Report(LogLevel.Error, what + ": " + LastVerify + "; the "
                        + (pending.Shadow ? "module's" : "game's") + " files are kept in " + pending.Dir + ": " + string.Join("; ", kept)
                        + (pending.Shadow ? ". The save itself is the game's; the shadow stops for the session."
                                          : ". This world save is discarded (the game keeps the previous save and the dirty chunks); the rest of the session is the game's."));
                }
            }
            catch (Exception e)
            {
                Report(LogLevel.Warning, what + ": world compare failed: " + e.Message);
            }
        }

        /// <summary>
        /// The first difference; when <paramref name="b"/>'s part is shorter and equal so far, its length;
        /// otherwise -1.
        /// </summary>
        private static int FirstDifference(byte[] a, int from, int count, byte[] b, int bFrom = 0)
        {
            // A missing b counts as differing at 0.
            if (b == null)
            {
                return 0;
            }

            // n is the part of b available from bFrom, never negative. A 50-byte b with bFrom 60
            // gives n = 0, so the result is 0 whenever count > 0.
            int n = Math.Max(0, Math.Min(count, b.Length - bFrom)), i = 0;
            for (; i < n; i++)
            {
                if (a[from + i] != b[bFrom + i])
                {
                    return i;
                }
            }

            // i < count only when b ran out first: a has 10 bytes, b has 6 equal ones, and the
            // result is 6.
            return i < count ? i : -1;
        }

        // ============================= profile save =============================

        // What the main thread copies of the minimap for one save.
        private sealed class MapSnap
        {
            /// <summary>
            /// TextureSize, the two bit arrays as 32-bit words, the saved pins and the
            /// reference-position flag are all BuildMapData needs. Explored and Others point at the
            /// shared word buffers instead of owning a copy.
            /// </summary>
            internal int TextureSize;
            internal int Length;
            internal int[] Explored;
            internal int[] Others;
            internal readonly List<PinSnap> Pins = new List<PinSnap>();
            internal bool ReferencePublic;
        }

        /// <summary>
        /// A value copy of a pin's saved fields, so later changes to the minimap's pins do not
        /// reach the writer.
        /// </summary>
        private struct PinSnap
        {
            internal string Name;
            internal Vector3 Pos;
            internal int Type;
            internal bool Checked;
            internal long Owner;
            internal string Author;
        }

        private static readonly object s_mapLock = new object(); // the expansion buffers
        /// <summary>
        /// Word buffers for the two bit arrays, reused across saves; CaptureMap points a MapSnap at
        /// them.
        /// </summary>
        private static int[] s_wordsA = Array.Empty<int>();
        private static int[] s_wordsB = Array.Empty<int>();
        /// <summary>
        /// Expansion buffer with one byte per bit, grown as needed and kept for later saves.
        /// </summary>
        private static byte[] s_mapBuf = Array.Empty<byte>();
        private static MemoryStream s_mapZ; // reused compression stream

        private sealed class StatsUndo
        {
            /// <summary>
            /// Each touched dictionary and key, with whether it existed and its value before the
            /// first increment, in touch order; UndoStats restores them.
            /// </summary>
            internal readonly List<(Dictionary<string, float> Dict, string Key, bool Had, float Prev)> Entries
                = new List<(Dictionary<string, float>, string, bool, float)>();
            /// <summary>
            /// m_lastSaveLoad as it was before Serialize overwrote it.
            /// </summary>
            internal DateTime LastSaveLoad;
            internal bool HasLastSaveLoad;
        }

        private sealed class ProfileJob
        {
            /// <summary>
            /// The main thread fills the profile, entry, map snapshot, paths and head/tail bytes.
            /// The writer fills MapBytes, Error, FileBytes, WorkerMs and the verify results, then
            /// sets Done and Finished. Finish reads them back on the main thread.
            /// </summary>
            internal PlayerProfile Profile;
            internal object Entry;
            internal MapSnap Map;
            internal byte[] Head;
            internal byte[] Tail;
            internal string Filename;
            internal string Path;
            internal string NewPath;
            internal string OldPath;
            internal FileHelpers.FileSource Source;
            internal DateTime Now;
            internal byte[] MapBytes;
            internal Exception Error;
            /// <summary>
            /// Done is polled by Game.Update without blocking; Finished lets Flush block until the
            /// writer ends.
            /// </summary>
            internal volatile bool Done;
            internal readonly StatsUndo Undo = new StatsUndo();
            internal readonly ManualResetEventSlim Finished = new ManualResetEventSlim(false);
            internal long FileBytes;
            internal double WorkerMs;
            /// <summary>
            /// SaveVerify: the game's own map bytes and reference file, compared on the writer
            /// thread before anything is written.
            /// </summary>
            internal byte[] VanillaMap;
            internal string VanillaFile;
            internal string VerifyDir;
            internal string VerifyResult;
            internal bool VerifyBad;
        }

        private sealed class ProfileShadow
        {
            /// <summary>
            /// Shadow state carried from the SavePlayerToDisk prefix, which builds Pkg, Hash and
            /// OurMap, to its postfix, which compares them with the file the game wrote.
            /// </summary>
            internal PlayerProfile Profile;
            internal MapSnap Map;
            internal long WorldUID;
            internal byte[] Pkg;
            internal byte[] Hash;
            internal byte[] OurMap;
            internal byte[] GameMap;
        }

        /// <summary>
        /// The profile job in flight, or null. It is set on the main thread and cleared by the
        /// caller that finishes it.
        /// </summary>
        private static volatile ProfileJob s_job;
        /// <summary>
        /// SaveVerify time spent inside the prefix, subtracted from LastProfileMainMs.
        /// </summary>
        private static double s_profileExcludedMs;
        /// <summary>
        /// Set by the prefix on the shadow path, and cleared at the start and in the finalizer of
        /// each SavePlayerProfile call.
        /// </summary>
        private static ProfileShadow s_shadow;
        private static HarmonyLib.AccessTools.FieldRef<Game, PlayerProfile> s_gameProfile;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, bool> s_createBackup;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, DateTime> s_lastSaveLoad;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, string> s_playerName;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, string> s_startSeed;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, long> s_playerID;
        private static HarmonyLib.AccessTools.FieldRef<PlayerProfile, byte[]> s_playerData;
        private static FieldInfo s_worldData;             // PlayerProfile.m_worldData
        private static MethodInfo s_getWorldData;         // PlayerProfile.GetWorldData(long)
        private static FieldInfo s_wHaveCustomSpawn;      // WorldPlayerData fields, in serialization order
        private static FieldInfo s_wSpawn;
        private static FieldInfo s_wHaveLogout;
        private static FieldInfo s_wLogout;
        private static FieldInfo s_wHaveDeath;
        private static FieldInfo s_wDeath;
        private static FieldInfo s_wHome;
        private static FieldInfo s_wMapData;
        private static HarmonyLib.AccessTools.FieldRef<Minimap, BitArray> s_mmExplored;
        private static HarmonyLib.AccessTools.FieldRef<Minimap, BitArray> s_mmOthers;
        private static HarmonyLib.AccessTools.FieldRef<Minimap, List<Minimap.PinData>> s_mmPins;
        private static FieldInfo s_pinAuthor;
        private static MethodInfo s_mmGetMapData;
        private static MethodInfo s_memberwiseClone;
        private static MethodInfo s_mount, s_unmount;
        private static object s_readWrite;
        private static object s_unmountDefault;
        private static ConstructorInfo s_fileWriterCtor;  // (string, CloudStorageFileGrouping, FileHelperType, FileSource)
        private static MethodInfo s_replaceOldFile;       // .new to .fch, backs .fch to .old (both SameFileEnding)
        private static object s_sameFileEnding;
        private static PropertyInfo s_distributionPlatform; // PlatformManager.DistributionPlatform
        private static MethodBase[] s_profileMethods;

        /// <summary>
        /// A dedicated background thread per save. The process need not wait for it, which is why
        /// Game.OnDestroy and Shutdown flush first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartWriter(ProfileJob job)
        {
            new Thread(() => WriteJob(job)) { IsBackground = true, Name = "RP profile save" }.Start();
        }

        private static void DropProfileBuffers()
        {
            // Taken under s_mapLock, so no BuildMapData or CaptureMap is using the buffers while
            // they are replaced.
            lock (s_mapLock)
            {
                s_wordsA = s_wordsB = Array.Empty<int>();
                s_mapBuf = Array.Empty<byte>();
                s_mapZ = null;
            }
        }

        // =============================== installation ===============================

        private static void InstallProfile(Harmony harmony)
        {
            // Resolves every field, method and enum value by name before patching; any missing
            // piece throws and leaves the profile saver out.
            Type pp = typeof(PlayerProfile);
            s_gameProfile = AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");
            s_createBackup = AccessTools.FieldRefAccess<PlayerProfile, bool>("m_createBackupBeforeSaving");
            s_lastSaveLoad = AccessTools.FieldRefAccess<PlayerProfile, DateTime>("m_lastSaveLoad");
            s_playerName = AccessTools.FieldRefAccess<PlayerProfile, string>("m_playerName");
            s_startSeed = AccessTools.FieldRefAccess<PlayerProfile, string>("m_startSeed");
            s_playerID = AccessTools.FieldRefAccess<PlayerProfile, long>("m_playerID");
            s_playerData = AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");

            s_worldData = AccessTools.Field(pp, "m_worldData") ?? throw new MissingFieldException("PlayerProfile", "m_worldData");
            // Only IDictionary is needed, because Serialize and CopyProfile enumerate the map
            // without knowing its value type.
            if (!typeof(IDictionary).IsAssignableFrom(s_worldData.FieldType))
            {
                throw new MissingFieldException("PlayerProfile", "m_worldData (not a dictionary)");
            }

            s_getWorldData = Need(AccessTools.DeclaredMethod(pp, "GetWorldData", new[] { typeof(long) }), "PlayerProfile.GetWorldData");
            // The per-world entry type is taken from GetWorldData's return type; WF throws when
            // one of its fields is missing.
            Type wpd = s_getWorldData.ReturnType;
            FieldInfo WF(string n)
            {
                return AccessTools.Field(wpd, n) ?? throw new MissingFieldException("WorldPlayerData", n);
            }
            s_wHaveCustomSpawn = WF("m_haveCustomSpawnPoint");
            s_wSpawn = WF("m_spawnPoint");
            s_wHaveLogout = WF("m_haveLogoutPoint");
            s_wLogout = WF("m_logoutPoint");
            s_wHaveDeath = WF("m_haveDeathPoint");
            s_wDeath = WF("m_deathPoint");
            s_wHome = WF("m_homePoint");
            s_wMapData = WF("m_mapData");

            s_mmExplored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
            s_mmOthers = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
            s_mmPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
            s_pinAuthor = AccessTools.Field(typeof(Minimap.PinData), "m_author") ?? throw new MissingFieldException("Minimap.PinData", "m_author");
            s_mmGetMapData = Need(AccessTools.DeclaredMethod(typeof(Minimap), "GetMapData", Type.EmptyTypes), "Minimap.GetMapData");
            s_memberwiseClone = Need(AccessTools.Method(typeof(object), "MemberwiseClone"), "object.MemberwiseClone");

            s_mount = Need(AccessTools.DeclaredMethod(typeof(FileHelpers), "Mount"), "FileHelpers.Mount");
            // Mount's first parameter is an enum, and its ReadWrite value is parsed by name.
            s_readWrite = Enum.Parse(s_mount.GetParameters()[0].ParameterType, "ReadWrite");
            s_unmount = Need(AccessTools.DeclaredMethod(typeof(FileHelpers), "Unmount"), "FileHelpers.Unmount");
            ParameterInfo up = s_unmount.GetParameters()[0];
            // Unmount's declared default is used when there is one; otherwise the enum value named
            // Commit.
            s_unmountDefault = up.HasDefaultValue ? Enum.ToObject(up.ParameterType, up.RawDefaultValue) : Enum.Parse(up.ParameterType, "Commit");
            s_replaceOldFile = Need(AccessTools.DeclaredMethod(typeof(FileHelpers), "ReplaceOldFile"), "FileHelpers.ReplaceOldFile");
            // ReplaceOldFile's fourth parameter type is the same enum that FileWriter's
            // constructor takes.
            Type enumType = s_replaceOldFile.GetParameters()[3].ParameterType;
            s_sameFileEnding = Enum.Parse(enumType, "SameFileEnding");
            s_fileWriterCtor = AccessTools.DeclaredConstructor(typeof(FileWriter),
                new[] { typeof(string), enumType, typeof(FileHelpers.FileHelperType), typeof(FileHelpers.FileSource) })
                ?? throw new MissingMethodException("FileWriter(string, CloudStorageFileGrouping, FileHelperType, FileSource) not found");

            // PlatformManager is looked up in the assembly that declares Mount's enum type.
            Type pm = s_mount.GetParameters()[0].ParameterType.Assembly.GetType("Splatform.PlatformManager");
            s_distributionPlatform = pm != null ? AccessTools.Property(pm, "DistributionPlatform") : null;
            if (s_distributionPlatform == null)
            {
                throw new MissingMemberException("Splatform.PlatformManager", "DistributionPlatform");
            }

            MethodInfo spp = Need(AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile", new[] { typeof(bool), typeof(bool) }), "Game.SavePlayerProfile");
            MethodInfo update = Need(AccessTools.DeclaredMethod(typeof(Game), "Update", Type.EmptyTypes), "Game.Update");
            MethodInfo onDestroy = Need(AccessTools.DeclaredMethod(typeof(Game), "OnDestroy", Type.EmptyTypes), "Game.OnDestroy");
            MethodInfo shutdown = Need(AccessTools.DeclaredMethod(typeof(Game), "Shutdown", new[] { typeof(bool) }), "Game.Shutdown");
            MethodInfo diskSave = Need(AccessTools.DeclaredMethod(pp, "SavePlayerToDisk", Type.EmptyTypes), "PlayerProfile.SavePlayerToDisk");
            MethodInfo diskLoad = Need(AccessTools.DeclaredMethod(pp, "LoadPlayerFromDisk", Type.EmptyTypes), "PlayerProfile.LoadPlayerFromDisk");
            MethodInfo getMap = Need(AccessTools.DeclaredMethod(pp, "GetMapData", Type.EmptyTypes), "PlayerProfile.GetMapData");
            MethodInfo pSave = Need(AccessTools.DeclaredMethod(pp, "Save", Type.EmptyTypes), "PlayerProfile.Save");
            MethodInfo setMap = Need(AccessTools.DeclaredMethod(pp, "SetMapData", new[] { typeof(byte[]) }), "PlayerProfile.SetMapData");
            MethodInfo mmSave = Need(AccessTools.DeclaredMethod(typeof(Minimap), "SaveMapData", Type.EmptyTypes), "Minimap.SaveMapData");
            MethodInfo writeCompressed = Need(AccessTools.DeclaredMethod(typeof(ZPackage), "WriteCompressed", new[] { typeof(ZPackage) }), "ZPackage.WriteCompressed");
            MethodInfo genHash = Need(AccessTools.DeclaredMethod(typeof(ZPackage), "GenerateHash", Type.EmptyTypes), "ZPackage.GenerateHash");
            MethodInfo compress = Need(AccessTools.DeclaredMethod(typeof(Utils), "Compress", new[] { typeof(byte[]) }), "Utils.Compress");
            MethodInfo finish = Need(AccessTools.DeclaredMethod(typeof(FileWriter), "Finish", Type.EmptyTypes), "FileWriter.Finish");
            // Methods on which a foreign patch makes the profile saver stand down.
            s_profileMethods = new MethodBase[] { spp, pSave, diskSave, setMap, mmSave, s_mmGetMapData, writeCompressed, genHash, compress, s_replaceOldFile, finish };

            Type mt = typeof(SaveSnapshotModule);
            // Game.Update finishes a done job on the main thread, checking once per frame.
            harmony.Patch(update, postfix: new HarmonyMethod(mt, nameof(AfterGameUpdate)));
            // OnDestroy and Shutdown wait for the job and finish it before the game tears down.
            harmony.Patch(onDestroy, prefix: new HarmonyMethod(mt, nameof(FlushPrefix)) { priority = Priority.First });
            harmony.Patch(shutdown, prefix: new HarmonyMethod(mt, nameof(FlushPrefix)) { priority = Priority.First });
            // Saving or loading the profile, or reading its map, waits for the writer first.
            harmony.Patch(diskSave,
                prefix: new HarmonyMethod(mt, nameof(BeforeSavePlayerToDisk)) { priority = Priority.First },
                postfix: new HarmonyMethod(mt, nameof(AfterSavePlayerToDisk)) { priority = Priority.Last });
            harmony.Patch(diskLoad, prefix: new HarmonyMethod(mt, nameof(FlushPrefix)) { priority = Priority.First });
            harmony.Patch(getMap, prefix: new HarmonyMethod(mt, nameof(FlushPrefix)) { priority = Priority.First });
            // The prefix runs last, so earlier prefixes can skip the game's method. The finalizer
            // clears shadow state even when the call throws.
            harmony.Patch(spp,
                prefix: new HarmonyMethod(mt, nameof(BeforeSavePlayerProfile)) { priority = Priority.Last },
                finalizer: new HarmonyMethod(mt, nameof(SavePlayerProfileFinalizer)) { priority = Priority.Last });
        }

        // ============================= patched profile save =============================

        /// <summary>
        /// Game.SavePlayerProfile prefix: false when the module made the save (on the writer thread, or
        /// the game's Save when it is too early for the map); true leaves the save to the game.
        /// </summary>
        private static bool BeforeSavePlayerProfile(Game __instance, bool __runOriginal, bool setLogoutPoint, bool isFromRpc)
        {
            // Shadow state from an earlier call is dropped.
            s_shadow = null;
            if (!__runOriginal || !s_profileReady)
            {
                return true;
            }

            Flush(); // one save at a time; the previous one's callbacks run ordered
            if (!s_profile.On)
            {
                return true;
            }

            string blocker = ProfileBlocker(__instance, isFromRpc, out PlayerProfile profile);
            if (blocker != null)
            {
                // An empty reason is one of the game's no-save cases: the call goes to the game
                // without being counted or logged.
                if (blocker.Length > 0)
                {
                    ProfileFallbacks++;
                    LastProfileFallback = blocker;
                    SetState(ref s_profileState, "standing down: " + blocker, "ProfileSaveAsync");
                }

                return true;
            }

            // Unverified version with SaveVerify on (ProfileBlocker refused otherwise): the game
            // saves, and the module only compares.
            if (!s_versionOk)
            {
                SetState(ref s_profileState, "shadow (game " + s_gameVersion + " not verified: the game saves, the module's file is compared)", "ProfileSaveAsync");
                ArmProfileShadow(profile);
                return true;
            }

            SetState(ref s_profileState, "active", "ProfileSaveAsync");
            long t = Stopwatch.GetTimestamp();
            s_profileExcludedMs = 0;
            try
            {
                SaveProfileAsync(__instance, profile, setLogoutPoint); // Game.SavePlayerProfile's body
            }
            finally
            {
                LastProfileMainMs = Math.Max(0, Ms(t) - s_profileExcludedMs);
                MaxProfileMainMs = Math.Max(MaxProfileMainMs, LastProfileMainMs);
            }

            // false skips the game's SavePlayerProfile, because SaveProfileAsync has done its
            // work.
            return false;
        }

        private static void SavePlayerProfileFinalizer()
        {
            s_shadow = null;
        }

        /// <summary>
        /// Why the module does not make this save: "" for the game's own no-save cases (not counted), a
        /// reason otherwise, null to go ahead.
        /// </summary>
        private static string ProfileBlocker(Game game, bool isFromRpc, out PlayerProfile profile)
        {
            profile = null;
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.NoSave))
            {
                return "";
            }

            // An RPC save during a hard save block is another of the game's no-save cases.
            if (isFromRpc && ZNet.instance != null && ZNet.instance.HardSaveBlock())
            {
                return "";
            }

            if (s_profileFailed)
            {
                return "a profile save of the module failed earlier this session";
            }

            if (!s_versionOk && !s_verify.On)
            {
                return "game " + s_gameVersion + " not verified";
            }

            if (game.IsShuttingDown())
            {
                return "shutting down";
            }

            profile = s_gameProfile(game);
            if (profile == null || profile.m_filename == null)
            {
                return "no profile";
            }

            if (profile.m_fileSource != FileHelpers.FileSource.Local || !FileHelpers.LocalStorageSupportedAndAllowed)
            {
                return "profile is not local (" + profile.m_fileSource + ")";
            }

            if (!Player.m_localPlayer)
            {
                return "no local player";
            }

            Minimap mm = Minimap.instance;
            if (!mm)
            {
                return "no minimap";
            }

            if (!ZNet.instance || ZNet.instance.GetWorldUID() == 0L)
            {
                return "no world";
            }

            // Both bit arrays must exist and have the same length, because BuildMapData expands
            // both with one length.
            BitArray explored = s_mmExplored(mm), others = s_mmOthers(mm);
            if (explored == null || others == null || explored.Length != others.Length || s_mmPins(mm) == null)
            {
                return "minimap layout";
            }

            string foreign = ForeignPatch(s_profileMethods) ?? ForeignDetour(s_profileMethods);
            if (foreign != null)
            {
                return "patched by " + foreign;
            }

            // A SavingStarted or SavingFinished handler from elsewhere stands the module down,
            // because the module raises SavingFinished only after the writer is done.
            return ForeignHandler(PlayerProfile.SavingStarted, nameof(PlayerProfile.SavingStarted))
                ?? ForeignHandler(PlayerProfile.SavingFinished, nameof(PlayerProfile.SavingFinished));
        }

        private static string ForeignHandler(Action handlers, string name)
        {
            if (handlers == null)
            {
                return null;
            }

            // Handlers declared in Hud or Menu, or in types nested in them, are accepted; the
            // first other handler is reported.
            foreach (Delegate d in handlers.GetInvocationList())
            {
                Type decl = d.Method.DeclaringType;
                Type root = decl;
                while (root?.DeclaringType != null)
                {
                    root = root.DeclaringType;
                }

                if (root == typeof(Hud) || root == typeof(Menu))
                {
                    continue;
                }

                return "a PlayerProfile." + name + " handler (" + (decl?.FullName ?? "?") + "." + d.Method.Name + ")";
            }

            return null;
        }

        /// <summary>
        /// Game.SavePlayerProfile's body, with the profile file built and written by the writer thread
        /// from a snapshot.
        /// </summary>
        private static void SaveProfileAsync(Game game, PlayerProfile profile, bool setLogoutPoint)
        {
            // The steps follow Game.SavePlayerProfile's body. Mount/Unmount and the loading-screen
            // counter are paired in finally.
            game.m_saveTimer = 0f;
            bool mounted = false;
            SystemResourceManager.PushIsInLoadingScreen();
            if (FileHelpers.CloudStorageSupported)
            {
                mounted = Mount();
                if (!mounted)
                {
                    throw new InvalidOperationException("Failed to mount!");
                }
            }

            try
            {
                MapSnap map = null;
                object entry = null;
                long worldUID = 0;
                if (Player.m_localPlayer)
                {
                    // SavePlayerData runs first, so m_playerData is current when Serialize reads
                    // it.
                    profile.SavePlayerData(Player.m_localPlayer);
                    // The minimap is copied now, on the main thread; the writer later builds the
                    // map bytes from this copy.
                    map = CaptureMap(Minimap.instance);
                    worldUID = ZNet.instance.GetWorldUID();
                    if (worldUID != 0L)
                    {
                        // The profile's entry for this world; Serialize splits the package at it.
                        entry = s_getWorldData.Invoke(profile, new object[] { worldUID });
                    }

                    if (setLogoutPoint)
                    {
                        profile.SaveLogoutPoint();
                    }
                }

                // When a save estimated at 1048576 bytes would exceed the cloud quota, the profile
                // moves to local storage, copying the cloud file out first.
                if (FileHelpers.OperationExceedsCloudCapacity(profile.m_fileSource, 1048576UL, 1, Utils.ToSingleArray(profile.GetPath())))
                {
                    string path = profile.GetPath();
                    profile.m_fileSource = FileHelpers.FileSource.Local;
                    string path2 = profile.GetPath();
                    if (FileHelpers.FileExistsCloud(path))
                    {
                        FileHelpers.FileCopyOutFromCloud(path, path2, true);
                    }

                    SaveSystem.InvalidateCache(SaveDataType.Character);
                    ZLog.LogWarning("The character save operation may exceed the cloud save quota and it has therefore been moved to local storage!");
                }

                SynchronizeAchievements();
                // Without a map snapshot or a world entry there is no split point, so the game's
                // Save runs synchronously here.
                if (map == null || entry == null)
                {
                    // No local player or no world entry: the game's own Save, with the map bytes from
                    // the snapshot where there is one.
                    if (map != null && worldUID != 0L)
                    {
                        s_wMapData.SetValue(entry ?? s_getWorldData.Invoke(profile, new object[] { worldUID }), BuildMapData(map));
                    }

                    profile.Save();
                    return;
                }

                BeginWrite(profile, map, entry, worldUID);
            }
            finally
            {
                if (mounted)
                {
                    Unmount();
                }

                SystemResourceManager.PopIsInLoadingScreen();
            }
        }

        private static MapSnap CaptureMap(Minimap mm)
        {
            BitArray ex = s_mmExplored(mm), ot = s_mmOthers(mm);
            MapSnap map = new MapSnap { TextureSize = mm.m_textureSize, Length = ex.Length };
            // Words needed for Length bits, rounded up: 1000 bits give (1000 + 31) >> 5 = 32
            // words.
            int words = (map.Length + 31) >> 5;
            lock (s_mapLock) // buffers reused across saves: one save in flight
            {
                Grow(ref s_wordsA, words);
                Grow(ref s_wordsB, words);
                // BitArray.CopyTo into an int[] packs 32 bits per element, lowest bit first;
                // Expand reads them back in that order.
                ex.CopyTo(s_wordsA, 0);
                ot.CopyTo(s_wordsB, 0);
                map.Explored = s_wordsA;
                map.Others = s_wordsB;
            }

            foreach (Minimap.PinData pin in s_mmPins(mm))
            {
                // Only pins marked for saving are copied.
                if (pin.m_save)
                {
                    map.Pins.Add(new PinSnap
                    {
                        Name = pin.m_name,
                        Pos = pin.m_pos,
                        Type = (int)pin.m_type,
                        Checked = pin.m_checked,
                        Owner = pin.m_ownerID,
                        Author = s_pinAuthor.GetValue(pin).ToString(),
                    });
                }
            }

            map.ReferencePublic = ZNet.instance.IsReferencePositionPublic();
            return map;
        }

        /// <summary>
        /// SavingStarted now; the profile is serialized around the current world's map entry and the
        /// writer thread started. Cache, backup and SavingFinished follow in Finish once it is done.
        /// </summary>
        private static void BeginWrite(PlayerProfile p, MapSnap map, object entry, long worldUID)
        {
            // SavingStarted fires now, on the main thread; SavingFinished fires later, from Finish
            // or from the error path below.
            PlayerProfile.SavingStarted?.Invoke();
            DateTime now = DateTime.Now;

            bool mounted = false;
            if (FileHelpers.CloudStorageSupported)
            {
                mounted = Mount();
                if (!mounted)
                {
                    throw new InvalidOperationException("Failed to mount!");
                }
            }

            var job = new ProfileJob { Profile = p, Entry = entry, Map = map, Filename = p.m_filename, Now = now };
            Exception beginError = null;
            try
            {
                bool ignore = false;
                // May change the file source or the backup flag. A move off local storage is
                // treated as a failure below, because the writer writes local files only.
                SaveSystem.PreSaveCloudChecksAndOperations(p.m_filename, SaveDataType.Character, ref p.m_fileSource, ref s_createBackup(p), ref ignore);
                if (p.m_fileSource != FileHelpers.FileSource.Local)
                {
                    beginError = new NotSupportedException("the profile moved to " + p.m_fileSource);
                }
                else
                {
                    string folder = SaveSystem.GetCharacterFolderPath(p.m_fileSource);
                    // The paths are <folder><name>.fch, with .new written first and .old as the
                    // replaced file.
                    job.Path = folder + p.m_filename + ".fch";
                    job.OldPath = job.Path + ".old";
                    job.NewPath = job.Path + ".new";
                    job.Source = p.m_fileSource;
                    if (!Directory.Exists(folder) && FileSourceHelper.IsNotCloud(p.m_fileSource))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    // SaveVerify: the game's own save of a copy of the profile, into the verify folder first.
                    if (s_verify.On)
                    {
                        long t = Stopwatch.GetTimestamp();
                        VerifyProfileReference(job, p, worldUID);
                        VerifyProfileRefMs = Ms(t);
                        s_profileExcludedMs += VerifyProfileRefMs;
                    }

                    try
                    {
                        // Serialize raises stats and sets m_lastSaveLoad on the live profile. The
                        // undo record lets a later game save start again from the old values.
                        Serialize(p, entry, out job.Head, out job.Tail, job.Undo);
                    }
                    catch (Exception e)
                    {
                        beginError = e;
                    }
                }
            }
            finally
            {
                if (mounted)
                {
                    Unmount();
                }
            }

            // A failure before the writer starts: the game's Save runs now with the map bytes set,
            // stats rolled back, and the profile saver turned off.
            if (beginError != null)
            {
                s_profileFailed = true;
                ProfileErrors++;
                Report(LogLevel.Error, "ProfileSaveAsync: " + beginError.Message + "; this save and the rest of the session use the game's path.");
                // Prefers the game's own map bytes from SaveVerify, else builds them from the
                // snapshot.
                s_wMapData.SetValue(entry, job.VanillaMap ?? MapBytesAnyWay(map));
                RaiseSavingFinished();
                UndoStats(p, job.Undo);
                p.Save();
                return;
            }

            // Published before the thread starts, so Flush and Game.Update can find it.
            s_job = job;
            try
            {
                StartWriter(job);
            }
            catch (Exception e)
            {
                // If starting the thread fails, the job is marked done with the error and finished
                // at once, which runs the game's save.
                s_job = null;
                job.Error = e;
                job.Done = true;
                job.Finished.Set();
                FinishSafe(job);
                return;
            }

            ProfileAsyncSaves++;
        }

        /// <summary>
        /// Utils.IncrementOrSet, remembering each key's first previous value so that UndoStats can roll
        /// it back when the game's own save runs after all.
        /// </summary>
        private static void Inc(StatsUndo undo, Dictionary<string, float> d, string key, int num)
        {
            // The search covers only this save's entries, so for a key touched twice the value
            // from before the first touch is kept.
            if (undo != null)
            {
                bool seen = false;
                foreach (var e in undo.Entries)
                {
                    if (ReferenceEquals(e.Dict, d) && e.Key == key)
                    {
                        seen = true;
                        break;
                    }
                }

                if (!seen)
                {
                    // prev is default(float) when the key is absent; Had = false makes UndoStats
                    // remove the key instead of restoring a value.
                    undo.Entries.Add((d, key, d.TryGetValue(key, out float prev), prev));
                }
            }

            Utils.IncrementOrSet(d, key, num);
        }

        private static void UndoStats(PlayerProfile p, StatsUndo undo)
        {
            if (undo == null)
            {
                return;
            }

            // Each key gets back its value from before this save, and keys the save added are
            // removed.
            for (int i = undo.Entries.Count - 1; i >= 0; i--)
            {
                var e = undo.Entries[i];
                if (e.Had)
                {
                    e.Dict[e.Key] = e.Prev;
                }
                else
                {
                    e.Dict.Remove(e.Key);
                }
            }

            undo.Entries.Clear();
            // m_lastSaveLoad is restored only when Serialize recorded it.
            if (undo.HasLastSaveLoad)
            {
                s_lastSaveLoad(p) = undo.LastSaveLoad;
            }

            undo.HasLastSaveLoad = false;
        }

        private static void WriteDict(ZPackage pkg, Dictionary<string, float> d)
        {
            // The count, then key and value per entry, in the dictionary's enumeration order.
            pkg.Write(d.Count);
            foreach (KeyValuePair<string, float> e in d)
            {
                pkg.Write(e.Key);
                pkg.Write(e.Value);
            }
        }

        /// <summary>
        /// The profile as the game writes it, split where the current world's map bytes go.
        /// </summary>
        private static void Serialize(PlayerProfile p, object entry, out byte[] head, out byte[] tail, StatsUndo undo)
        {
            // Writes into pkg up to and including the current world's has-map flag, then switches
            // to pkg2. The map bytes go into the gap between them, added later by Assemble.
            ZPackage pkg = new ZPackage();
            ZPackage pkg2 = null;
            ZPackage sink = pkg;
            // The second and third values equal the loop bounds below: 205 stat entries per set
            // and 10 sets.
            sink.Write(47);
            sink.Write(205);
            sink.Write(10);
            for (int i = 0; i < 10; i++)
            {
                PlayerProfile.PlayerStats ps = p.m_playerStats[i];
                for (int j = 0; j < 205; j++)
                {
                    sink.Write(ps.m_stats[(PlayerStatType)j]);
                }

                WriteDict(sink, ps.m_knownWorlds);
                WriteDict(sink, ps.m_knownWorldKeys);
                WriteDict(sink, ps.m_knownCommands);
                // The count of enemy-stat dictionaries, equal to the loop bound that follows.
                sink.Write(5);
                for (int j = 0; j < 5; j++)
                {
                    WriteDict(sink, ps.m_enemyStats[j]);
                }

                WriteDict(sink, ps.m_itemPickupStats);
                WriteDict(sink, ps.m_itemCraftStats);
                WriteDict(sink, ps.m_pickableStats);
                WriteDict(sink, ps.m_foodEatenStats);
                WriteDict(sink, ps.m_piecesPlacedStats);
            }

            sink.Write(p.m_firstSpawn);
            var worlds = (IDictionary)s_worldData.GetValue(p);
            sink.Write(worlds.Count);
            // IDictionary enumeration yields DictionaryEntry; each world is written in the
            // dictionary's order.
            foreach (DictionaryEntry de in worlds)
            {
                object wpd = de.Value;
                sink.Write((long)de.Key);
                sink.Write((bool)s_wHaveCustomSpawn.GetValue(wpd));
                sink.Write((Vector3)s_wSpawn.GetValue(wpd));
                sink.Write((bool)s_wHaveLogout.GetValue(wpd));
                sink.Write((Vector3)s_wLogout.GetValue(wpd));
                sink.Write((bool)s_wHaveDeath.GetValue(wpd));
                sink.Write((Vector3)s_wDeath.GetValue(wpd));
                sink.Write((Vector3)s_wHome.GetValue(wpd));
                // The current world's entry: the flag is written and output moves to pkg2, leaving
                // a gap for its map bytes. The pkg2 == null test makes only the first match split.
                if (ReferenceEquals(wpd, entry) && pkg2 == null)
                {
                    sink.Write(true);
                    pkg2 = new ZPackage();
                    sink = pkg2;
                }
                else
                {
                    byte[] kept = (byte[])s_wMapData.GetValue(wpd);
                    sink.Write(kept != null);
                    if (kept != null)
                    {
                        sink.Write(kept);
                    }
                }
            }

            // No split means the entry was not in the dictionary, and the save cannot be
            // assembled.
            if (pkg2 == null)
            {
                throw new InvalidOperationException("the current world's entry is not in the profile");
            }

            sink.Write(s_playerName(p));
            sink.Write(s_playerID(p));
            sink.Write(s_startSeed(p));
            // Whole seconds since the last save or load, truncated; they are added to the
            // known-world counters below.
            int secondsSinceLast = (int)(DateTime.Now - s_lastSaveLoad(p)).TotalSeconds;
            if (undo != null)
            {
                undo.LastSaveLoad = s_lastSaveLoad(p);
                undo.HasLastSaveLoad = true;
            }

            // m_lastSaveLoad is updated on the live profile; the undo record keeps the old value.
            s_lastSaveLoad(p) = DateTime.Now;
            sink.Write(p.m_usedCheats);
            sink.Write(new DateTimeOffset(p.m_dateCreated).ToUnixTimeSeconds());
            // Counters are raised only while a world and a zone system exist. Each increment goes
            // into set 0 and into the current difficulty's set.
            if (ZNet.instance && ZoneSystem.instance && ZNet.World != null)
            {
                int diff = Achievements.GetCurrentAchievementDifficultyIndex();
                Inc(undo, p.m_playerStats[0].m_knownWorlds, ZNet.instance.GetWorldName(), secondsSinceLast);
                Inc(undo, p.m_playerStats[diff].m_knownWorlds, ZNet.instance.GetWorldName(), secondsSinceLast);
                // Iterates key values 0 to 52. Each key is recorded under its lower-cased name
                // followed by its value, or by "default" when it is not set.
                for (int k = 0; k < 53; k++)
                {
                    GlobalKeys gk = (GlobalKeys)k;
                    if (ZoneSystem.instance.GetGlobalKey(gk, out var value))
                    {
                        Inc(undo, p.m_playerStats[0].m_knownWorldKeys, gk.ToString().ToLower() + " " + value, secondsSinceLast);
                        Inc(undo, p.m_playerStats[diff].m_knownWorldKeys, gk.ToString().ToLower() + " " + value, secondsSinceLast);
                    }
                    else
                    {
                        Inc(undo, p.m_playerStats[0].m_knownWorldKeys, gk.ToString().ToLower() + " default", secondsSinceLast);
                        Inc(undo, p.m_playerStats[diff].m_knownWorldKeys, gk.ToString().ToLower() + " default", secondsSinceLast);
                    }
                }
            }

            byte[] playerData = s_playerData(p);
            if (playerData != null)
            {
                sink.Write(true);
                sink.Write(playerData);
            }
            else
            {
                sink.Write(false);
            }

            // head ends with the current entry's has-map flag; tail starts with the player name.
            head = pkg.GetArray();
            tail = pkg2.GetArray();
        }

        private static byte[] Assemble(byte[] head, byte[] map, byte[] tail)
        {
            // head, then a 4-byte little-endian map length, the map bytes and tail. A head of 100,
            // map of 50 and tail of 30 give 184 bytes.
            byte[] pkg = new byte[head.Length + 4 + map.Length + tail.Length];
            Buffer.BlockCopy(head, 0, pkg, 0, head.Length);
            int at = head.Length;
            PutInt(pkg, at, map.Length);
            Buffer.BlockCopy(map, 0, pkg, at + 4, map.Length);
            Buffer.BlockCopy(tail, 0, pkg, at + 4 + map.Length, tail.Length);
            return pkg;
        }

        private static void PutInt(byte[] a, int at, int v)
        {
            // Little-endian, low byte first: 0x01020304 becomes 04 03 02 01.
            a[at] = (byte)v;
            a[at + 1] = (byte)(v >> 8);
            a[at + 2] = (byte)(v >> 16);
            a[at + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// Minimap.GetMapData from the snapshot: texture size, one byte per explored and per others bit,
        /// the saved pins and the public-reference flag, gzip-compressed. The expansion buffer and the
        /// compression stream are reused across saves.
        /// </summary>
        private static byte[] BuildMapData(MapSnap m)
        {
            // The pins are serialized first, so the total size is known before the shared buffer
            // is taken.
            ZPackage pins = new ZPackage();
            pins.Write(m.Pins.Count);
            foreach (PinSnap pin in m.Pins)
            {
                pins.Write(pin.Name);
                pins.Write(pin.Pos);
                pins.Write(pin.Type);
                pins.Write(pin.Checked);
                pins.Write(pin.Owner);
                pins.Write(pin.Author);
            }

            pins.Write(m.ReferencePublic);
            byte[] pinBytes = pins.GetArray();
            int l = m.Length;
            // 4 bytes of texture size, one byte per explored bit and per others bit, then the
            // pins. A Length of 1000 with 20 pin bytes needs 4 + 2000 + 20 = 2024.
            long need = 4L + 2L * l + pinBytes.Length;
            if (need > int.MaxValue)
            {
                throw new InvalidOperationException("map data over 2 GB");
            }

            int n = (int)need;
            lock (s_mapLock)
            {
                // The buffer may be longer than n; only the first n bytes are compressed.
                byte[] buf = s_mapBuf.Length >= n ? s_mapBuf : (s_mapBuf = new byte[n]);
                PutInt(buf, 0, m.TextureSize);
                Expand(m.Explored, l, buf, 4);
                Expand(m.Others, l, buf, 4 + l);
                Buffer.BlockCopy(pinBytes, 0, buf, 4 + 2 * l, pinBytes.Length);
                MemoryStream z = s_mapZ ?? (s_mapZ = new MemoryStream());
                // SetLength(0) empties the stream while keeping its capacity for reuse.
                z.SetLength(0);
                // leaveOpen = true keeps the reusable stream alive when the GZipStream is
                // disposed, which flushes the compressed data into it.
                using (GZipStream gz = new GZipStream(z, System.IO.Compression.CompressionLevel.Fastest, true))
                {
                    gz.Write(buf, 0, n);
                }

                // checked throws if the compressed size ever exceeds the int range.
                int c = checked((int)z.Length);
                byte[] res = new byte[8 + c];
                // The result is the int 8, the compressed length, then the compressed bytes: 8 + c
                // bytes in total.
                PutInt(res, 0, 8);
                PutInt(res, 4, c);
                // GetBuffer avoids a copy of the stream; only its first c bytes are valid.
                Buffer.BlockCopy(z.GetBuffer(), 0, res, 8, c);
                ZLog.Log("Minimap: compressed mapData " + n + " => " + res.Length + " bytes");
                return res; // its own array: the stream's buffers are reused next save
            }
        }

        private static byte[] MapBytesAnyWay(MapSnap m)
        {
            // Called from BeginWrite and Finish on the main thread; the fallback calls the game's
            // Minimap.GetMapData on the current minimap.
            try
            {
                return BuildMapData(m);
            }
            catch (Exception e)
            {
                Report(LogLevel.Error, "ProfileSaveAsync: map bytes from the snapshot failed (" + e.Message + "), taking the game's.");
                return (byte[])s_mmGetMapData.Invoke(Minimap.instance, null);
            }
        }

        /// <summary>
        /// Bits 0..n-1 of <paramref name="words"/>, one byte each, into <paramref name="bits"/> from <paramref name="at"/>.
        /// </summary>
        private static void Expand(int[] words, int n, byte[] bits, int at)
        {
            // Whole words first, 32 bytes each, then the remaining n mod 32 bits. For n = 70,
            // words 0 and 1 give bytes 0–63, then bits 64–69 come from word 2.
            int full = n >> 5;
            for (int w = 0; w < full; w++)
            {
                int v = words[w];
                int b = at + (w << 5);
                for (int k = 0; k < 32; k++)
                {
                    // Only bit 0 of the shifted value is kept, so the arithmetic shift of a
                    // negative word still gives the right bit 31.
                    bits[b + k] = (byte)(v >> k & 1);
                }
            }

            for (int i = full << 5; i < n; i++) // remainder
            {
                bits[at + i] = (byte)(words[i >> 5] >> (i & 31) & 1);
            }
        }

        /// <summary>
        /// On the writer thread: map bytes, package, SHA512, the SaveVerify compare, the .new file and the
        /// replace. A failure is left in Error for Finish, which then saves the game's way; the module's file
        /// is never written from a failed run.
        /// </summary>
        private static void WriteJob(ProfileJob j)
        {
            // Runs on the writer thread. It works from the job's copies and the map buffers, which
            // BuildMapData takes under s_mapLock.
            long t = Stopwatch.GetTimestamp();
            bool wroteNew = false;
            try
            {
                byte[] mapBytes = BuildMapData(j.Map);
                j.MapBytes = mapBytes;
                byte[] pkg = Assemble(j.Head, mapBytes, j.Tail);
                byte[] hash;
                using (SHA512 sha = SHA512.Create())
                {
                    hash = sha.ComputeHash(pkg);
                }

                // The compare runs only when SaveVerify produced a reference. A mismatch throws
                // before anything is written, so Finish falls back to the game's save.
                if (j.VanillaFile != null || j.VanillaMap != null)
                {
                    byte[] theirs = j.VanillaFile != null && File.Exists(j.VanillaFile) ? File.ReadAllBytes(j.VanillaFile) : null;
                    j.VerifyBad = CompareProfile(j.Filename, pkg, hash, mapBytes, j.VanillaMap, j.VanillaFile != null, theirs, j.VerifyDir, false, out j.VerifyResult);
                    if (j.VerifyBad)
                    {
                        throw new InvalidDataException("SaveVerify: the module's profile differs from the game's (not written)");
                    }
                }

                // Set before the writer is created, so a failure during the write deletes the
                // partial .new.
                wroteNew = true;
                FileWriter w = (FileWriter)s_fileWriterCtor.Invoke(new[] { j.NewPath, s_sameFileEnding, FileHelpers.FileHelperType.Binary, j.Source });
                // File layout: int package length, package, int hash length, hash. FileDifference
                // and CompareProfile use the same layout.
                w.m_binary.Write(pkg.Length);
                w.m_binary.Write(pkg);
                w.m_binary.Write(hash.Length);
                w.m_binary.Write(hash);
                w.Finish();
                // Any status other than CloseSucceeded counts as a failure, even without an
                // exception.
                if (w.Status != FileWriter.WriterStatus.CloseSucceeded)
                {
                    throw new IOException("writing " + j.NewPath + ": " + w.Status);
                }

                // The .new file is complete; from here a failure must not delete it, because
                // ReplaceOldFile may already have moved it.
                wroteNew = false;
                s_replaceOldFile.Invoke(null, new object[] { j.Path, j.NewPath, j.OldPath, s_sameFileEnding, j.Source });
                j.FileBytes = 8L + pkg.Length + hash.Length;
            }
            catch (Exception e)
            {
                // Reflection wraps the exceptions thrown by ReplaceOldFile and the constructor;
                // the inner one is kept for the log.
                j.Error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                if (wroteNew)
                {
                    try
                    {
                        if (File.Exists(j.NewPath))
                        {
                            File.Delete(j.NewPath);
                        }
                    }
                    catch
                    {
                        // the leftover .new is overwritten by the next save
                    }
                }
            }
            finally
            {
                j.WorkerMs = Ms(t);
                // Done and Finished are set last, after WorkerMs, so the main thread reads a
                // complete job.
                j.Done = true;
                j.Finished.Set();
            }
        }

        private static void AfterGameUpdate()
        {
            // Each frame a done job is finished on the main thread, except while the world save
            // thread runs.
            ProfileJob j = s_job;
            if (j == null || !j.Done)
            {
                return;
            }

            if (SaveThreadAlive())
            {
                return; // finished once the world save thread is done
            }

            // Cleared before FinishSafe, so the Flush prefix on SavePlayerToDisk, reached through
            // the game's Save in Finish, finds no job.
            s_job = null;
            FinishSafe(j);
        }

        private static void FlushPrefix()
        {
            Flush();
        }

        /// <summary>
        /// Waits for the profile save in flight and, on the main thread, finishes it.
        /// </summary>
        public static void FlushProfileSave()
        {
            Flush();
        }

        private static void Flush()
        {
            ProfileJob j = s_job;
            if (j == null)
            {
                return;
            }

            // Off the main thread it only waits; finishing needs the main thread and is left to
            // Game.Update or the next main-thread Flush.
            if (Thread.CurrentThread.ManagedThreadId != s_mainThreadId)
            {
                j.Finished.Wait();
                return;
            }

            // Blocks the main thread until the writer is done, recording the wait.
            if (!j.Done)
            {
                long t = Stopwatch.GetTimestamp();
                j.Finished.Wait();
                ProfileFlushWaits++;
                double ms = Ms(t);
                if (ms > MaxFlushWaitMs)
                {
                    MaxFlushWaitMs = ms;
                }
            }

            // Cleared before finishing, for the same reason as in AfterGameUpdate.
            s_job = null;
            FinishSafe(j);
        }

        private static void FinishSafe(ProfileJob j)
        {
            long t = Stopwatch.GetTimestamp();
            try
            {
                Finish(j);
            }
            catch (Exception e)
            {
                // An exception from Finish turns the profile saver off for the rest of the
                // session.
                s_profileFailed = true;
                ProfileErrors++;
                Report(LogLevel.Error, "ProfileSaveAsync: finishing the profile save failed (" + e + "); the rest of the session uses the game's path.");
            }
            finally
            {
                LastProfileFinishMs = Ms(t);
                if (LastProfileFinishMs > MaxProfileFinishMs)
                {
                    MaxProfileFinishMs = LastProfileFinishMs;
                }
            }
        }

        /// <summary>
        /// Main thread, writer done: the map bytes into the profile, cache and backup, SavingFinished; on a
        /// failure the game's own save.
        /// </summary>
        private static void Finish(ProfileJob j)
        {
            LastProfileWorkerMs = j.WorkerMs;
            if (j.VerifyResult != null)
            {
                LastVerify = j.VerifyResult;
                Report(j.VerifyBad ? LogLevel.Error : LogLevel.Info, "SaveVerify: " + j.VerifyResult);
            }

            if (j.Error == null)
            {
                // The new map bytes go into the live entry only after the file holding them is on
                // disk.
                s_wMapData.SetValue(j.Entry, j.MapBytes);
                LastProfileBytes = j.FileBytes;
                try
                {
                    SaveSystem.InvalidateCache(SaveDataType.Character);
                    ZNet.ConsiderAutoBackup(j.Filename, SaveDataType.Character, j.Now);
                }
                finally
                {
                    // SavingFinished fires even if cache invalidation or the backup throws.
                    RaiseSavingFinished();
                }
            }
            else
            {
                s_profileFailed = true;
                // A verify mismatch is counted by the verify counters, not as an error.
                if (!j.VerifyBad)
                {
                    ProfileErrors++;
                }

                Report(LogLevel.Error, (j.VerifyBad
                    ? "ProfileSaveAsync: SaveVerify found a difference, the module's file was not written"
                    : "ProfileSaveAsync: writing " + j.Path + " failed (" + j.Error.Message + ")")
                    + "; saving it the game's way now, and the rest of the session too.");
                // Raised first, pairing the SavingStarted from BeginWrite, before the game's Save
                // runs.
                RaiseSavingFinished();
                try
                {
                    // Map bytes in order of preference: the game's own from SaveVerify, the
                    // writer's, or built now.
                    s_wMapData.SetValue(j.Entry, j.VanillaMap ?? j.MapBytes ?? MapBytesAnyWay(j.Map));
                    // Stats and m_lastSaveLoad go back to their values from before Serialize, so
                    // the game's save applies its changes once.
                    UndoStats(j.Profile, j.Undo);
                    j.Profile.Save();
                }
                catch (Exception e)
                {
                    Report(LogLevel.Error, "ProfileSaveAsync: the game's save failed too: " + e);
                }
            }
        }

        private static void RaiseSavingFinished()
        {
            // A handler's exception is logged, not passed on, so the save's remaining steps still
            // run.
            try
            {
                PlayerProfile.SavingFinished?.Invoke();
            }
            catch (Exception e)
            {
                Report(LogLevel.Error, "ProfileSaveAsync: a PlayerProfile.SavingFinished handler threw: " + e.Message);
            }
        }

        /// <summary>
        /// SaveVerify: the game's map bytes, and the game's save of a copy of the profile into the verify folder.
        /// </summary>
        private static void VerifyProfileReference(ProfileJob j, PlayerProfile p, long worldUID)
        {
            try
            {
                // The game's own map bytes, taken on the main thread before the writer builds the
                // module's.
                j.VanillaMap = (byte[])s_mmGetMapData.Invoke(Minimap.instance, null);
                j.VerifyDir = VerifyRoot() + "/profile/";
                ResetDir(j.VerifyDir);
                // The copy's filename points from the character folder into the verify folder, so
                // the game's Save writes there. The copy gets the game's map bytes and no backup.
                PlayerProfile q = CopyProfile(p, "../rp_saveverify/profile/" + p.m_filename, worldUID, j.VanillaMap);
                // PlayerStats are deep-copied in CopyProfile, so the counters this save raises
                // land in the copy.
                q.Save();
                j.VanillaFile = j.VerifyDir + p.m_filename + ".fch";
            }
            catch (Exception e)
            {
                j.VanillaFile = null;
                Report(LogLevel.Warning, "SaveVerify: reference profile save failed: " + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>
        /// Unverified game version: the minimap is snapshotted before the game's profile save; the
        /// module's copy of the file is built from it and compared with the game's, nothing is written.
        /// </summary>
        private static void ArmProfileShadow(PlayerProfile profile)
        {
            try
            {
                // Captured before the game's SavePlayerProfile runs, at the same point as the
                // module's own path captures it.
                s_shadow = new ProfileShadow { Profile = profile, Map = CaptureMap(Minimap.instance), WorldUID = ZNet.instance.GetWorldUID() };
                ProfileShadows++;
            }
            catch (Exception e)
            {
                s_shadow = null;
                Report(LogLevel.Warning, "SaveVerify (shadow): minimap snapshot failed: " + e.Message);
            }
        }

        private static void BeforeSavePlayerToDisk(PlayerProfile __instance)
        {
            // Any profile save first waits for a job in flight, so two writes to the same file
            // never overlap.
            Flush();
            ProfileShadow s = s_shadow;
            // The shadow applies only to the armed profile, and only once per save, since Pkg is
            // set after the first build.
            if (s == null || !ReferenceEquals(s.Profile, __instance) || s.Pkg != null)
            {
                return;
            }

            long t = Stopwatch.GetTimestamp();
            try
            {
                object entry = s_getWorldData.Invoke(__instance, new object[] { s.WorldUID });
                s.GameMap = (byte[])s_wMapData.GetValue(entry); // the game writes the same bytes next
                s.OurMap = BuildMapData(s.Map);
                // A copy, so Serialize's stat and timestamp updates do not touch the live profile
                // the game is about to serialize.
                PlayerProfile q = CopyProfile(__instance, __instance.m_filename, s.WorldUID, s.GameMap);
                object qEntry = s_getWorldData.Invoke(q, new object[] { s.WorldUID });
                Serialize(q, qEntry, out byte[] head, out byte[] tail, null); // a copy: nothing to undo
                s.Pkg = Assemble(head, s.OurMap, tail);
                using (SHA512 sha = SHA512.Create())
                {
                    s.Hash = sha.ComputeHash(s.Pkg);
                }
            }
            catch (Exception e)
            {
                s_shadow = null;
                Report(LogLevel.Warning, "SaveVerify (shadow): the module's profile copy failed: " + (e.InnerException ?? e).Message);
            }
            finally
            {
                VerifyProfileRefMs = Ms(t);
            }
        }

        private static void AfterSavePlayerToDisk(PlayerProfile __instance, bool __result)
        {
            ProfileShadow s = s_shadow;
            if (s == null || !ReferenceEquals(s.Profile, __instance) || s.Pkg == null)
            {
                return;
            }

            // Cleared first, so the shadow compare runs once.
            s_shadow = null;
            long t = Stopwatch.GetTimestamp();
            try
            {
                string path = SaveSystem.GetCharacterFolderPath(__instance.m_fileSource) + __instance.m_filename + ".fch";
                // A failed game save or a missing file compares as missing.
                byte[] theirs = __result && File.Exists(path) ? File.ReadAllBytes(path) : null;
                bool bad = CompareProfile(__instance.m_filename, s.Pkg, s.Hash, s.OurMap, s.GameMap, true, theirs,
                    VerifyRoot() + "/profile/", true, out string line);
                LastVerify = line;
                if (bad)
                {
                    s_profileFailed = true;
                    Report(LogLevel.Error, "SaveVerify (shadow): " + line + ". The save itself is the game's; the shadow stops for the session.");
                }
                else
                {
                    Report(LogLevel.Info, "SaveVerify (shadow): " + line);
                }
            }
            catch (Exception e)
            {
                Report(LogLevel.Warning, "SaveVerify (shadow): profile compare failed: " + e.Message);
            }
            finally
            {
                VerifyProfileRefMs += Ms(t);
            }
        }

        private static PlayerProfile CopyProfile(PlayerProfile p, string filename, long worldUID, byte[] map)
        {
            // A field-by-field copy over a fresh profile: stats deep, world entries shallow with
            // the given map for the current world, everything else shared by reference.
            PlayerProfile q = new PlayerProfile(filename, FileHelpers.FileSource.Local);
            foreach (FieldInfo field in typeof(PlayerProfile).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                switch (field.Name)
                {
                    case "m_filename":
                    case "m_fileSource": // the constructor's own values
                        break;
                    // The copy's save makes no backup.
                    case "m_createBackupBeforeSaving":
                        field.SetValue(q, false);
                        break;
                    case "m_playerStats":
                        // Each stat set goes through CopyObject, so its dictionaries are new
                        // instances.
                        for (int i = 0; i < p.m_playerStats.Length; i++)
                        {
                            q.m_playerStats[i] = (PlayerProfile.PlayerStats)CopyObject(p.m_playerStats[i]);
                        }

                        break;
                    case "m_worldData": // shallow copies of the entries; the current world's gets the given map
                        IDictionary src = (IDictionary)field.GetValue(p), dst = (IDictionary)field.GetValue(q);
                        dst.Clear();
                        foreach (DictionaryEntry de in src)
                        {
                            object e2 = s_memberwiseClone.Invoke(de.Value, null);
                            if ((long)de.Key == worldUID)
                            {
                                s_wMapData.SetValue(e2, map);
                            }

                            dst.Add(de.Key, e2);
                        }

                        break;
                    default:
                        field.SetValue(q, field.GetValue(p));
                        break;
                }
            }

            return q;
        }

        private static object CopyObject(object o)
        {
            // MemberwiseClone, then each field replaced through CopyValue: dictionaries and
            // non-byte arrays get new containers, and every other value is shared.
            object c = s_memberwiseClone.Invoke(o, null);
            foreach (FieldInfo field in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                field.SetValue(c, CopyValue(field.GetValue(o)));
            }

            return c;
        }

        private static object CopyValue(object v)
        {
            if (v is IDictionary d)
            {
                // A new dictionary of the same runtime type with the same entries; the values are
                // not copied further.
                var c = (IDictionary)Activator.CreateInstance(v.GetType());
                foreach (DictionaryEntry e in d)
                {
                    c.Add(e.Key, e.Value);
                }

                return c;
            }

            // Byte arrays are shared. Other arrays are cloned, with each element passed through
            // CopyValue.
            if (v is Array a && !(v is byte[]))
            {
                Array c = (Array)a.Clone();
                for (int i = 0; i < c.Length; i++)
                {
                    c.SetValue(CopyValue(a.GetValue(i)), i);
                }

                return c;
            }

            return v;
        }

        /// <summary>
        /// Compares the module's map bytes and profile file with the game's; on a difference the module's
        /// files are kept in <paramref name="keepDir"/>.
        /// </summary>
        private static bool CompareProfile(string name, byte[] pkg, byte[] hash, byte[] map, byte[] gameMap, bool fileExpected, byte[] gameFile, string keepDir, bool shadow, out string result)
        {
            var problems = new List<string>();
            bool mismatch = false;
            // The map is compared only when the game's map bytes are known.
            if (gameMap != null)
            {
                int at = FirstDifference(map, 0, map.Length, gameMap);
                // A game map that is shorter or longer but equal so far also differs. Max(at, 0)
                // reports 0 when only the game map's extra length differs.
                if (at >= 0 || gameMap.Length != map.Length)
                {
                    mismatch = true;
                    Interlocked.Increment(ref VerifyMapMismatches);
                    problems.Add(string.Format("map bytes {0} vs game {1}, first difference at {2}", map.Length, gameMap.Length, Math.Max(at, 0)));
                }
            }

            // Size of the file the module writes, 8 + package + hash: a 64-byte SHA512 hash and a
            // 1000-byte package give 1072.
            long total = 8L + pkg.Length + hash.Length;
            if (fileExpected)
            {
                int at = FileDifference(gameFile, pkg, hash);
                if (at >= 0)
                {
                    mismatch = true;
                    problems.Add(gameFile == null ? "the game's file is missing" : string.Format("profile file {0} vs game {1} bytes, first difference at {2}", total, gameFile.Length, at));
                }

                // Counted as a profile run only when a file was compared.
                Interlocked.Increment(ref VerifyProfileRuns);
            }

            string head = (shadow ? "profile " + name + " (shadow)" : "profile " + name);
            if (mismatch)
            {
                Interlocked.Increment(ref VerifyProfileMismatches);
                try
                {
                    Directory.CreateDirectory(keepDir);
                    // The module's file in the layout WriteJob writes, kept next to the module's
                    // and the game's map bytes.
                    using (FileStream fs = new FileStream(keepDir + name + ".ours.fch", FileMode.Create, FileAccess.Write))
                    using (BinaryWriter w = new BinaryWriter(fs))
                    {
                        w.Write(pkg.Length);
                        w.Write(pkg);
                        w.Write(hash.Length);
                        w.Write(hash);
                    }

                    File.WriteAllBytes(keepDir + name + ".ours.map", map);
                    if (gameMap != null)
                    {
                        File.WriteAllBytes(keepDir + name + ".game.map", gameMap);
                    }
                }
                catch (Exception e)
                {
                    problems.Add("keeping files failed: " + e.Message);
                }

                result = head + ": DIFFERENT (" + string.Join("; ", problems) + "); files kept in " + keepDir;
                return true;
            }

            result = string.Format("{0}: {1} bytes, map {2} bytes, byte-identical to the game's", head, total, map.Length);
            // The verify folder is deleted after a clean compare off the shadow path; the shadow
            // path leaves it.
            if (!shadow)
            {
                try
                {
                    Directory.Delete(keepDir, true);
                }
                catch
                {
                    // cosmetic
                }
            }

            return false;
        }

        /// <summary>
        /// The first index where <paramref name="v"/> differs from <paramref name="pkg"/>' FileWriter
        /// layout (4+len+4+hash) for that record, or the shorter length when one is a prefix of the other;
        /// -1 when equal.
        /// </summary>
        private static int FileDifference(byte[] v, byte[] pkg, byte[] hash)
        {
            if (v == null)
            {
                return 0;
            }

            // The first four bytes hold the package length, little-endian.
            for (int i = 0; i < 4; i++)
            {
                if (i >= v.Length || v[i] != (byte)(pkg.Length >> 8 * i))
                {
                    return i;
                }
            }

            // Then the package, compared from offset 4 of v.
            int at = FirstDifference(pkg, 0, pkg.Length, v, 4);
            if (at >= 0)
            {
                return 4 + at;
            }

            // q is where the hash length starts: 4 + package length.
            int q = 4 + pkg.Length;
            for (int i = 0; i < 4; i++)
            {
                if (q + i >= v.Length || v[q + i] != (byte)(hash.Length >> 8 * i))
                {
                    return q + i;
                }
            }

            at = FirstDifference(hash, 0, hash.Length, v, q + 4);
            if (at >= 0)
            {
                return q + 4 + at;
            }

            long total = 8L + pkg.Length + hash.Length;
            // Every part is equal: -1 when the lengths match, else the shorter length. A v with 10
            // extra trailing bytes reports total.
            return v.Length == total ? -1 : (int)Math.Min(v.Length, total);
        }

        private static bool Mount()
        {
            // Reflection call with the ReadWrite enum value; the returned bool tells whether the
            // mount succeeded.
            return (bool)s_mount.Invoke(null, new[] { s_readWrite });
        }

        private static void Unmount()
        {
            s_unmount.Invoke(null, new[] { s_unmountDefault });
        }

        /// <summary>
        /// The distribution platform's AchievementManager.Synchronize, found by reflection.
        /// </summary>
        private static void SynchronizeAchievements()
        {
            // Each step returns quietly when the platform, its manager or the method is absent.
            object platform = s_distributionPlatform.GetValue(null);
            if (platform == null)
            {
                return;
            }

            object manager = FindProperty(platform.GetType(), "AchievementManager")?.GetValue(platform);
            if (manager == null)
            {
                return;
            }

            FindMethod(manager.GetType(), "Synchronize")?.Invoke(manager, null);
        }

        private static PropertyInfo FindProperty(Type t, string name)
        {
            // A public instance property first, then any interface that declares it, for
            // explicitly implemented members.
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (p != null)
            {
                return p;
            }

            foreach (Type i in t.GetInterfaces())
            {
                if ((p = i.GetProperty(name)) != null)
                {
                    return p;
                }
            }

            return null;
        }

        private static MethodInfo FindMethod(Type t, string name)
        {
            // Same search as FindProperty: a public parameterless instance method first, then the
            // interfaces.
            MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (m != null)
            {
                return m;
            }

            foreach (Type i in t.GetInterfaces())
            {
                if ((m = i.GetMethod(name, Type.EmptyTypes)) != null)
                {
                    return m;
                }
            }

            return null;
        }

        // ============================== other patchers ==============================

        /// <summary>
        /// The first Harmony patch by another owner on one of the methods, or null.
        /// </summary>
        private static string ForeignPatch(IEnumerable<MethodBase> methods)
        {
            try
            {
                foreach (MethodBase orig in methods)
                {
                    // GetPatchInfo gives null for a method with no Harmony patches.
                    Patches info = Harmony.GetPatchInfo(orig);
                    if (info == null)
                    {
                        continue;
                    }

                    // Checks every patch kind; the first foreign owner is returned together with
                    // the method's name.
                    string owner = Foreign(info.Prefixes) ?? Foreign(info.Postfixes) ?? Foreign(info.Transpilers)
                        ?? Foreign(info.Finalizers) ?? Foreign(info.ILManipulators);
                    if (owner != null)
                    {
                        return owner + " on " + orig.DeclaringType?.Name + "." + orig.Name;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                // Unreadable patch info is itself a reason to stand down.
                return "unreadable patch info (" + e.Message + ")";
            }
        }

        private static string Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null)
            {
                return null;
            }

            foreach (Patch p in patches)
            {
                // The engine's own owner id and any id starting with LabOwners are skipped; a null
                // owner counts as foreign and shows as "?".
                if (p.owner == "valheim.dorlavan.engine" || (p.owner != null && p.owner.StartsWith(LabOwners, StringComparison.Ordinal)))
                {
                    continue;
                }

                return p.owner ?? "?";
            }

            return null;
        }

        // Harmony IDs of the lab builds, not counted as foreign.
        private const string LabOwners = "valheim.dorlavan.lab";

        /// <summary>
        /// The resolved registry of each MonoMod assembly, or null when it is unreadable; the null
        /// is cached too.
        /// </summary>
        private static readonly Dictionary<Assembly, DetourRegistry> s_registries = new Dictionary<Assembly, DetourRegistry>();

        /// <summary>
        /// MonoMod.RuntimeDetour's hook tables, read by reflection: a detour or IL hook leaves no Harmony
        /// patch on the method.
        /// </summary>
        private sealed class DetourRegistry
        {
            internal IDictionary DetourMap;    // Detour._DetourMap : MethodBase → Detour or List<Detour>
            internal IDictionary IlMap;        // ILHook._Map       : MethodBase → ILHook or List<ILHook>
            internal FieldInfo CtxChain;       // ILHook.Context.Chain
            internal FieldInfo CtxDetour;      // ILHook.Context.Detour
            internal FieldInfo IlManipulator;  // ILHook.Manipulator
            internal PropertyInfo IlApplied;   // ILHook.IsApplied
            internal PropertyInfo DetourApplied;
            internal FieldInfo DetourTarget;   // Detour.Target         : MethodBase
        }

        private static DetourRegistry Registry(Assembly a)
        {
            if (s_registries.TryGetValue(a, out DetourRegistry r))
            {
                return r;
            }

            r = null;
            try
            {
                // Every map and member must resolve, or the registry stays null and the caller
                // stands down.
                Type detour = a.GetType("MonoMod.RuntimeDetour.Detour");
                Type ilHook = a.GetType("MonoMod.RuntimeDetour.ILHook");
                Type ctx = ilHook?.GetNestedType("Context", BindingFlags.NonPublic | BindingFlags.Public);
                var f = new DetourRegistry
                {
                    DetourMap = detour?.GetField("_DetourMap", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IDictionary,
                    IlMap = ilHook?.GetField("_Map", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as IDictionary,
                    CtxChain = ctx?.GetField("Chain", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                    CtxDetour = ctx?.GetField("Detour", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                    IlManipulator = ilHook?.GetField("Manipulator", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                    IlApplied = ilHook?.GetProperty("IsApplied", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                    DetourApplied = detour?.GetProperty("IsApplied", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                    DetourTarget = detour?.GetField("Target", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance),
                };
                if (f.DetourMap != null && f.IlMap != null && f.CtxChain != null && f.CtxDetour != null
                    && f.IlManipulator != null && f.IlApplied != null && f.DetourApplied != null && f.DetourTarget != null)
                {
                    r = f;
                }
            }
            catch
            {
                r = null;
            }

            s_registries[a] = r;
            return r;
        }

        /// <summary>
        /// Every loaded MonoMod.RuntimeDetour: the first foreign hook on one of the methods, or null.
        /// </summary>
        private static string ForeignDetour(MethodBase[] methods)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies are matched by name prefix, so every loaded copy of
                    // MonoMod.RuntimeDetour is checked.
                    if (!a.FullName.StartsWith("MonoMod.RuntimeDetour,", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    DetourRegistry r = Registry(a);
                    if (r == null)
                    {
                        // An unreadable registry stands the saver down, because hooks on the
                        // watched methods cannot be ruled out.
                        return "MonoMod hooks (unreadable hook registry of " + a.GetName().Name + " " + a.GetName().Version + ")";
                    }

                    string found = ForeignDetour(r, methods);
                    if (found != null)
                    {
                        return found;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                return "MonoMod hooks (unreadable: " + e.Message + ")";
            }
        }

        private static string ForeignDetour(DetourRegistry r, MethodBase[] methods)
        {
            // Detours that belong to IL hooks on watched methods, excluded from the detour pass
            // below.
            List<object> removed = new List<object>();

            // IL hooks on the watched methods: an applied one whose manipulator is not Harmony's
            foreach (KeyValuePair<MethodBase, object> e in Entries(r.IlMap))
            {
                MethodBase watched = Match(e.Key, methods);
                if (watched == null)
                {
                    continue;
                }

                object main = r.CtxDetour.GetValue(e.Value);
                if (main != null)
                {
                    removed.Add(main); // the IL hook's own detour is not counted again below
                }

                foreach (object context in Items(r.CtxChain.GetValue(e.Value) as IList))
                {
                    if (context == null || !(bool)r.IlApplied.GetValue(context))
                    {
                        continue;
                    }

                    Delegate m = r.IlManipulator.GetValue(context) as Delegate;
                    Type decl = m?.Method.DeclaringType;
                    // An IL hook whose manipulator is declared in Harmony's assembly is a Harmony
                    // patch, already judged by ForeignPatch.
                    if (decl != null && decl.Assembly == typeof(Harmony).Assembly)
                    {
                        continue;
                    }

                    return "a MonoMod IL hook (" + (decl?.FullName ?? "?") + "." + m?.Method.Name + ", " + decl?.Assembly.GetName().Name + ") on "
                        + watched.DeclaringType?.Name + "." + watched.Name;
                }
            }

            // Detours on the watched methods, except those of the IL hooks above.
            foreach (KeyValuePair<MethodBase, object> e in Entries(r.DetourMap))
            {
                MethodBase watched = Match(e.Key, methods);
                if (watched == null)
                {
                    continue;
                }

                foreach (object detour in Items(e.Value as IList))
                {
                    // Skips nulls, the IL hooks' own detours and detours that are not applied.
                    if (detour == null || removed.Contains(detour) || !(bool)r.DetourApplied.GetValue(detour))
                    {
                        continue;
                    }

                    MethodBase target = r.DetourTarget.GetValue(detour) as MethodBase;
                    return "a MonoMod detour / On. hook (to " + (target?.DeclaringType?.FullName ?? "?") + "." + target?.Name + ") on "
                        + watched.DeclaringType?.Name + "." + watched.Name;
                }
            }

            return null;
        }

        private static List<KeyValuePair<MethodBase, object>> Entries(IDictionary map)
        {
            var list = new List<KeyValuePair<MethodBase, object>>();
            // Locks the registry map while copying its entries, then works on the copy.
            lock (map)
            {
                foreach (DictionaryEntry e in map)
                {
                    if (e.Key is MethodBase m)
                    {
                        list.Add(new KeyValuePair<MethodBase, object>(m, e.Value));
                    }
                }
            }

            return list;
        }

        private static object[] Items(IList list)
        {
            if (list == null)
            {
                return Array.Empty<object>();
            }

            // Same locked copy for a hook list, so the caller enumerates a fixed array.
            lock (list)
            {
                object[] copy = new object[list.Count];
                list.CopyTo(copy, 0);
                return copy;
            }
        }

        private static MethodBase Match(MethodBase key, MethodBase[] methods)
        {
            foreach (MethodBase m in methods)
            {
                if (ReferenceEquals(key, m))
                {
                    return m;
                }

                try
                {
                    // MethodBase objects that are not identical still match on name, declaring
                    // type, metadata token and module. A comparison that throws is skipped.
                    if (key.Name == m.Name && key.DeclaringType == m.DeclaringType && key.MetadataToken == m.MetadataToken && key.Module == m.Module)
                    {
                        return m;
                    }
                }
                catch
                {
                    // not comparable: skip
                }
            }

            return null;
        }

        private static void SetState(ref string state, string now, string feature)
        {
            // An unchanged state is not logged again.
            if (state == now)
            {
                return;
            }

            state = now;
            Report(LogLevel.Info, feature + ": " + now);
        }

        private static void Report(LogLevel level, string text)
        {
            // On the main thread, messages go through the plugin's logger; on other threads, such
            // as the writer or the save thread, through ZLog with a prefix.
            if (Thread.CurrentThread.ManagedThreadId == s_mainThreadId && EnginePlugin.Log != null)
            {
                switch (level)
                {
                    case LogLevel.Info:
                        EnginePlugin.Log.LogInfo(text);
                        break;
                    case LogLevel.Warning:
                        EnginePlugin.Log.LogWarning(text);
                        break;
                    default:
                        EnginePlugin.Log.LogError(text);
                        break;
                }
            }
            else
            {
                // Off the main thread: the game's own log.
                text = "[DorlaVan Engine] " + text;
                switch (level)
                {
                    case LogLevel.Info:
                        ZLog.Log(text);
                        break;
                    case LogLevel.Warning:
                        ZLog.LogWarning(text);
                        break;
                    default:
                        ZLog.LogError(text);
                        break;
                }
            }
        }

        private static double Ms(long since)
        {
            // Stopwatch ticks to milliseconds: 3,000,000 ticks at 10 MHz is 300 ms.
            return (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        }

        public static string Describe()
        {
            // One status line combining both savers' state, counters, timings and the last verify
            // result.
            return "SaveSnapshot " + (s_worldReady ? s_worldState : "not installed") + ": " + WorldSnapshots + " snapshots, " + WorldShadows
                + " shadow copies, " + WorldFallbacks + " fallbacks (" + LastWorldFallback + "), " + WorldErrors + " errors; "
                + "last: " + LastZdos + " ZDOs in " + LastChunks + " chunks, " + LastBytes + " bytes, copy " + LastCaptureMs.ToString("0.0")
                + " ms on " + LastThreads + " threads, PrepareSave " + LastPrepareMs.ToString("0.0") + " ms (max " + MaxPrepareMs.ToString("0.0")
                + ", verify work " + VerifyWorldRefMs.ToString("0.0") + " ms not in it); "
                + "served " + ServeCalls + ", cursor misses " + ServeMisses + ". "
                + "ProfileSaveAsync " + (s_profileReady ? s_profileState : "not installed") + ": " + ProfileAsyncSaves + " async, "
                + ProfileShadows + " shadow, " + ProfileFallbacks + " fallbacks (" + LastProfileFallback + "), " + ProfileErrors + " errors; "
                + "last main " + LastProfileMainMs.ToString("0.0") + " + finish " + LastProfileFinishMs.ToString("0.0") + " = "
                + (LastProfileMainMs + LastProfileFinishMs).ToString("0.0") + " ms (max " + MaxProfileMainMs.ToString("0.0") + " + "
                + MaxProfileFinishMs.ToString("0.0") + "; verify work " + VerifyProfileRefMs.ToString("0.0") + " ms not in it), writer "
                + LastProfileWorkerMs.ToString("0.0") + " ms, " + LastProfileBytes + " bytes; flush waits " + ProfileFlushWaits
                + " (max " + MaxFlushWaitMs.ToString("0.0") + " ms). "
                + "SaveVerify: world " + VerifyWorldRuns + " runs, " + VerifyWorldFiles + " files, " + VerifyWorldMismatches
                + " different; profile " + VerifyProfileRuns + " runs, " + VerifyProfileMismatches + " different, map "
                + VerifyMapMismatches + " different; last: " + LastVerify;
        }
    }
}
