using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DorlaVan.Engine
{
	/// <summary>
	/// Lets DorlaVan's jobs run as Burst code from a separately built pair of libraries instead of
	/// as managed code. The pair is loaded on first use, checked against its manifest, probed, and its
	/// cull is compared with the managed twin on a known-answer set before it is used. Switch:
	/// "BurstBootstrap"; off: every job runs as managed code and nothing is loaded.
	/// </summary>
	/// <remarks>
	/// The pair is DorlaVan.Burst.dll + DorlaVan.Burst_win_x86_64.dll, with DorlaVan.Burst.json
	/// showing that they are one build for this game. They are looked for next to the plugin first,
	/// then in %DORLAVAN_BURST_DIR%, then in DevDir when RP_LAB_ROOT is set. The native half is
	/// loaded through Unity.Burst.BurstRuntime.LoadAdditionalLibrary.
	/// </remarks>
	[EngineModule]
	public static class BurstBootstrapModule
	{
		public const string ManagedFile = "DorlaVan.Burst.dll";

		public const string NativeFile = "DorlaVan.Burst_win_x86_64.dll";

		public const string ManifestFile = "DorlaVan.Burst.json";

		/// <summary>
		/// The pair's job API: DorlaVan.Burst.BurstJobs.ApiVersion. The twins below swap in only
		/// behind this number, so an older or newer pair is refused instead of mixed with managed code.
		/// </summary>
		/// <remarks>
		/// DorlaVan.Burst.json carries it as apiVersion, next to built, unity, burst, mathematics,
		/// managedBytes, managedSha256, nativeBytes, nativeSha256, unityBurstBytes and coreModuleBytes.
		/// </remarks>
		public const int ApiVersion = 3;

		/// <summary>
		/// Process environment variable: a folder to look in after the plugin's own.
		/// </summary>
		public const string DirVariable = "DORLAVAN_BURST_DIR";

		/// <summary>
		/// The Build folder of the dev tree, used when neither the engine's directory nor the variable
		/// has the pair and RP_LAB_ROOT is set.
		/// </summary>
		public const string DevDir = @"C:\Users\Wellerix\Desktop\DorlaVan\Build";

		/// <summary>Process environment variable RP_LAB_ROOT: when present, DevDir is searched too.</summary>
		public const string LabVariable = "RP_LAB_ROOT";

		/// <summary>The default number of spheres per cull batch.</summary>
		public const int DefaultBatchSize = 64;

		// --- state --------------------------------------------------------------------------

		/// <summary>True only when the cull can run as Burst code, i.e. ScheduleCull calls into the loaded library.</summary>
		public static bool BurstActive;

		/// <summary>Culls ScheduleCull ran as managed code (Burst off, or the Burst schedule delegate missing).</summary>
		public static long CullsManaged;

		/// <summary>Culls ScheduleCull ran as Burst code.</summary>
		public static long CullsBurst;

		/// <summary>Spheres over all culls, Burst and managed.</summary>
		public static long CullSpheres;

		/// <summary>What the last activation ended on: the reason it is off, or that it is on.</summary>
		public static string Status = "not started";

		private static readonly Feature s_feature = Features.Register(
			"BurstBootstrap",
			true,
			"Lets DorlaVan's jobs run as Burst code (DorlaVan.Burst, loaded next to the game's Burst code when a job first asks for it); off: they run as managed code and nothing is loaded.");

		private static bool s_activated;
		private static bool s_usable;
		private static int s_mainThread;

		private const int KnownAnswerSeed = 24601;
		private const int KnownAnswerRandom = 201;
		private const int KnownAnswerTangent = 100;

		private static CullScheduler s_burstCull;

		/// <summary>The Burst view cull job's schedule, or null until the pair is loaded.</summary>
		public static ViewCullScheduler ViewCull;

		/// <summary>The Burst view emit job's schedule, or null until the pair is loaded.</summary>
		public static ViewEmitScheduler ViewEmit;

		/// <summary>The view jobs' sizes as the pair reports them, or null until the pair is loaded.</summary>
		public static int[] ViewSizes;

		/// <summary>The twin's schedule shape (DorlaVan.Burst.BurstJobs.ScheduleCull).</summary>
		public delegate JobHandle CullScheduler(
			NativeArray<float4> spheres,
			NativeArray<float4> planes,
			NativeArray<int> visible,
			NativeArray<int> batchCounts,
			NativeArray<int> visibleCount,
			int batchSize,
			JobHandle dependsOn);

		/// <summary>The view-cull twin's schedule (DorlaVan.Burst.BurstJobs.ScheduleViewCull).</summary>
		public delegate JobHandle ViewCullScheduler(
			NativeArray<byte> page, NativeArray<byte> ranges, NativeArray<byte> templates, NativeArray<byte> lodSets,
			NativeArray<byte> variants, NativeArray<byte> rowFlags, NativeArray<Vector4> planes, NativeArray<byte> outs,
			NativeArray<int> room, int rangeBase, int rangeCount, int casterPlanes, int maxLod, uint skip,
			Vector4 cam, Vector4 prevCam, Vector4 light, int flags, JobHandle dependsOn);

		/// <summary>The view-emit twin's schedule (DorlaVan.Burst.BurstJobs.ScheduleViewEmit).</summary>
		public delegate JobHandle ViewEmitScheduler(
			NativeArray<byte> page, NativeArray<byte> ranges, NativeArray<byte> cull, NativeArray<byte> variants,
			NativeArray<byte> variantParts, NativeArray<byte> parts, NativeArray<int> batchDraw, NativeArray<int> bases,
			NativeArray<int> key, NativeArray<Matrix4x4> m, NativeArray<Vector4> s, NativeArray<int> filled,
			NativeArray<int> visible, NativeArray<int> casters, NativeArray<int> specialCount, NativeArray<int> special,
			NativeArray<int> rowDrawn, int rangeBase, int rangeCount, int mask, int frame, bool obliqueClip,
			JobHandle dependsOn);

		// --- install ------------------------------------------------------------------------

		private static void Install(Harmony harmony)
		{
			// install runs on the Unity main thread; Ensure and LabCullBench compare against it
			s_mainThread = Thread.CurrentThread.ManagedThreadId;
			// A switch change at run time updates BurstActive without loading or unloading
			// anything.
			s_feature.Switched += _ => Refresh();
			// Without the plugin's config, the switch keeps its registered default (on).
			ConfigFile config = Chainloader.ManagerObject != null
				? Chainloader.ManagerObject.GetComponent<EnginePlugin>()?.Config
				: null;
			if (config != null)
				s_feature.Bind(config);
			Status = s_feature.On
				? "not activated yet (on the first Ensure(), ScheduleCull or LabCullBench)"
				: "off (nothing loaded)";
		}

		/// <summary>
		/// Loads the pair on first use, on the main thread only and only while the switch is on.
		/// True when Burst code runs; after the first attempt it only reports.
		/// </summary>
		public static bool Ensure()
		{
			// Once an attempt has been made, or off the main thread, this only reports the current
			// state.
			if (!s_activated && s_feature.On && Thread.CurrentThread.ManagedThreadId == s_mainThread)
				Activate();
			return BurstActive;
		}

		private static void Refresh()
		{
			// Both the switch and a successful load are needed. Switching off returns every cull
			// to managed code without unloading anything, and switching on again reuses the
			// earlier load.
			BurstActive = s_feature.On && s_usable;
			// After activation, Status keeps the activation's result.
			if (!s_activated)
				Status = s_feature.On
					? "not activated yet (on the first Ensure(), ScheduleCull or LabCullBench)"
					: "off (nothing loaded)";
		}

		private static void Activate()
		{
			// Set before loading, so a failed or throwing load is never retried. There is one
			// attempt per process.
			s_activated = true;
			Stopwatch clock = Stopwatch.StartNew();
			try
			{
				s_usable = Load();
			}
			catch (Exception error)
			{
				s_usable = false;
				// Reflection Invoke wraps a thrown exception, so the inner one carries the real
				// message.
				Status = "failed: " + (error.InnerException ?? error).Message;
				EnginePlugin.Log?.LogError("BurstBootstrap: activation failed, jobs stay managed: " + (error.InnerException ?? error));
			}
			ActivationMs = clock.Elapsed.TotalMilliseconds;
			Refresh();
			if (s_usable)
				EnginePlugin.Log?.LogInfo("BurstBootstrap: " + Report());
			else
				EnginePlugin.Log?.LogWarning("BurstBootstrap: Burst not used, jobs run managed. " + Report());
		}

		private static bool Load()
		{
			string directory = FindDirectory();
			if (directory == null)
			{
				// DevDir is named only when RP_LAB_ROOT is set, as only then is it searched.
				Status = "no DorlaVan.Burst.dll + DorlaVan.Burst_win_x86_64.dll next to the plugin or in %DORLAVAN_BURST_DIR%"
					+ (Environment.GetEnvironmentVariable(LabVariable) != null ? " or " + DevDir : "");
				return false;
			}
			FoundIn = directory;
			string managed = Path.Combine(directory, ManagedFile);
			string native = Path.Combine(directory, NativeFile);

			Type runtime = Type.GetType("Unity.Burst.BurstRuntime, Unity.Burst");
			Type compiler = Type.GetType("Unity.Burst.BurstCompiler, Unity.Burst");
			MethodInfo loadLibrary = runtime?.GetMethod(
				"LoadAdditionalLibrary",
				BindingFlags.Public | BindingFlags.Static,
				null,
				new[] { typeof(string) },
				null);
			if (loadLibrary == null)
			{
				Status = "Unity.Burst.BurstRuntime.LoadAdditionalLibrary not found in the game's Unity.Burst";
				return false;
			}

			// the manifest first; a DorlaVan.Burst that is already loaded must be the file found here
			if (!CheckManifest(directory, managed, native, runtime.Assembly))
				return false;
			Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DorlaVan.Burst");
			// An already loaded DorlaVan.Burst is reused below instead of loaded again, so it must
			// be the very file the manifest was checked against.
			if (loaded != null && !string.Equals(Location(loaded), Path.GetFullPath(managed), StringComparison.OrdinalIgnoreCase))
			{
				Status = "DorlaVan.Burst is already loaded from " + (Location(loaded) ?? "memory") + ", not from " + managed;
				return false;
			}

			// without the game's Burst nothing is loaded
			bool burstOn = compiler?.GetProperty("IsEnabled", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is bool on && on;
			BurstCompilerEnabled = burstOn;
			BurstCompilerChecked = true;
			if (!burstOn)
			{
				Status = "Burst is disabled in this player (BurstCompiler.IsEnabled false)";
				return false;
			}
			LibraryLoaded = loadLibrary.Invoke(null, new object[] { native }) is bool libraryOk && libraryOk;
			if (!LibraryLoaded)
			{
				Status = "BurstRuntime.LoadAdditionalLibrary returned false for " + native;
				return false;
			}

			Assembly asm = loaded ?? Assembly.LoadFrom(managed);
			AssemblyLoaded = true;
			// The assembly is loaded after startup, so its [RuntimeInitializeOnLoadMethod] methods
			// are run here by hand.
			Initializers = RunInitializers(asm);

			Type jobs = asm.GetType("DorlaVan.Burst.BurstJobs", throwOnError: true);
			// Read from metadata as a constant. The manifest's apiVersion is only text, so the
			// compiled value is checked again.
			object api = jobs.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static)
				?.GetRawConstantValue();
			if (!(api is int version) || version != ApiVersion)
			{
				Status = ManagedFile + " has ApiVersion " + (api ?? "?") + ", this engine calls " + ApiVersion;
				return false;
			}
			ExpectedLayout = (int[])jobs.GetMethod("ExpectedLayout", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
			int[] probe;
			try
			{
				probe = (int[])jobs.GetMethod("Probe", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
			}
			catch
			{
				// Recorded so that Report shows the probe as failed. The exception then goes on to
				// Activate's catch.
				ProbeMode = -1;
				throw;
			}
			// Entry 0 is the mode (1 = Burst, as Mode reads it), and the rest is the layout
			// compared with ExpectedLayout.
			ProbeMode = probe[0];
			ProbeLayout = probe.Skip(1).ToArray();
			LayoutMatches = ProbeLayout.SequenceEqual(ExpectedLayout);
			if (ProbeMode != 1)
			{
				Status = "the probe ran as managed code: the library holds no Burst code for these jobs (built with another Unity or Burst version, or for another assembly)";
				return false;
			}
			if (!LayoutMatches)
			{
				Status = "the native library was built from other job sources (layout " + Layout(ProbeLayout) + ", the assembly has " + Layout(ExpectedLayout) + "): the two files are from different builds";
				return false;
			}

			// the jobs themselves: every one must have run as Burst code
			JobNames = (string[])jobs.GetField("JobNames", BindingFlags.Public | BindingFlags.Static).GetValue(null);
			JobModes = (int[])jobs.GetMethod("ProbeJobs", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
			for (int i = 0; i < JobNames.Length; i++)
				if (i >= JobModes.Length || JobModes[i] != 1)
				{
					Status = JobNames[i] + " ran as managed code where it is scheduled although the probe ran as Burst: the library has no Burst code for it, or the game's job producer for it no longer matches";
					return false;
				}

			// the known-answer gate: the Burst cull must agree with the managed twin before it is used
			CullScheduler cull = (CullScheduler)Delegate.CreateDelegate(
				typeof(CullScheduler),
				jobs.GetMethod("ScheduleCull", BindingFlags.Public | BindingFlags.Static),
				throwOnBindFailure: true);
			var clock = Stopwatch.StartNew();
			string mismatch = KnownAnswer(cull);
			KnownAnswerMs = clock.Elapsed.TotalMilliseconds;
			KnownAnswerResult = mismatch == null
				? "equal (" + KnownAnswerCulls + " culls, " + KnownAnswerSpheres + " spheres, " + KnownAnswerMs.ToString("F1") + " ms)"
				: "DIFFER: " + mismatch;
			if (mismatch != null)
			{
				Status = "the Burst cull disagrees with this engine's managed twin on the known-answer set (" + mismatch + "): the pair was built from other job bodies than this engine's twins; rebuild it from the sources this engine was built with";
				return false;
			}
			// Set only after the known-answer gate has passed, so ScheduleCull never calls an
			// unchecked cull.
			s_burstCull = cull;

			// the view jobs
			ViewCull = (ViewCullScheduler)Delegate.CreateDelegate(typeof(ViewCullScheduler),
				jobs.GetMethod("ScheduleViewCull", BindingFlags.Public | BindingFlags.Static), throwOnBindFailure: true);
			ViewEmit = (ViewEmitScheduler)Delegate.CreateDelegate(typeof(ViewEmitScheduler),
				jobs.GetMethod("ScheduleViewEmit", BindingFlags.Public | BindingFlags.Static), throwOnBindFailure: true);
			ViewSizes = (int[])jobs.GetMethod("ViewSizes", BindingFlags.Public | BindingFlags.Static).Invoke(null, null);
			Status = "Burst code runs";
			return true;
		}

		private static string Location(Assembly asm)
		{
			try
			{
				return string.IsNullOrEmpty(asm.Location) ? null : Path.GetFullPath(asm.Location);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static string FindDirectory()
		{
			// Null when the assembly has no file location, and the own-folder candidate is then
			// skipped.
			string own = Location(typeof(BurstBootstrapModule).Assembly);
			string variable = Environment.GetEnvironmentVariable(DirVariable);
			if (!string.IsNullOrEmpty(variable))
			{
				try
				{
					variable = Path.GetFullPath(variable);
				}
				catch (Exception error)
				{
					EnginePlugin.Log?.LogWarning("BurstBootstrap: %DORLAVAN_BURST_DIR% '" + variable + "' is not a usable path (" + error.Message + "), ignored");
					variable = null;
				}
			}
			// Search order: the plugin's own folder, then the variable, then DevDir. The first
			// folder with both files wins.
			string[] candidates =
			{
				own != null ? Path.GetDirectoryName(own) : null,
				variable,
				Environment.GetEnvironmentVariable(LabVariable) != null ? DevDir : null,
			};
			foreach (string dir in candidates)
			{
				if (string.IsNullOrEmpty(dir))
					continue;
				bool managed = File.Exists(Path.Combine(dir, ManagedFile));
				bool native = File.Exists(Path.Combine(dir, NativeFile));
				if (managed && native)
					return dir;
				// Half a pair is logged and skipped, and the search goes on.
				if (managed || native)
					EnginePlugin.Log?.LogWarning("BurstBootstrap: " + dir + " holds only " + (managed ? ManagedFile : NativeFile) + "; both are needed, looking further");
			}
			return null;
		}

		/// <summary>
		/// DorlaVan.Burst.json next to the pair: shows the two files are one build (sizes and sha256 of
		/// both) and match this game (Unity version, Unity.Burst and UnityEngine.CoreModule byte sizes,
		/// ApiVersion).
		/// </summary>
		private static bool CheckManifest(string dir, string managed, string native, Assembly burst)
		{
			string path = Path.Combine(dir, ManifestFile);
			if (!File.Exists(path))
			{
				Status = "no " + ManifestFile + " next to the pair: it is what shows that the two files are one build for this game (copy all three together)";
				return false;
			}
			string json = File.ReadAllText(path);
			Built = Field(json, "built");
			string unity = Field(json, "unity");
			string api = Field(json, "apiVersion");

			// Compared as invariant-culture text, just as Field returns them.
			bool apiOk = api == ApiVersion.ToString(CultureInfo.InvariantCulture);
			bool unityOk = unity == Application.unityVersion;
			long burstBytes = FileBytes(Location(burst));
			long coreBytes = FileBytes(Location(typeof(JobHandle).Assembly));
			bool burstOk = Field(json, "unityBurstBytes") == burstBytes.ToString(CultureInfo.InvariantCulture);
			bool coreOk = Field(json, "coreModuleBytes") == coreBytes.ToString(CultureInfo.InvariantCulture);
			string managedHash = Field(json, "managedSha256");
			string nativeHash = Field(json, "nativeSha256");
			// A manifest without both hashes is refused here.
			bool filesOk = managedHash.Length != 0 && nativeHash.Length != 0
				&& Field(json, "managedBytes") == FileBytes(managed).ToString(CultureInfo.InvariantCulture)
				&& Field(json, "nativeBytes") == FileBytes(native).ToString(CultureInfo.InvariantCulture);

			// Logged before any check, so a refused manifest still shows what it lists.
			EnginePlugin.Log?.LogInfo("BurstBootstrap: " + path + ": Unity " + unity + ", Burst " + Field(json, "burst") + ", Mathematics " + Field(json, "mathematics") + ", ApiVersion " + api + ", built " + Built + ", sha256 " + Field(json, "managedSha256") + " / " + Field(json, "nativeSha256") + "; the game runs Unity " + Application.unityVersion);
			if (!apiOk)
			{
				Status = "the pair is ApiVersion " + (api.Length > 0 ? api : "?") + ", this engine calls " + ApiVersion + ": rebuild it from the sources this engine was built with";
				return false;
			}
			if (!unityOk)
			{
				Status = "the pair was built for Unity " + (unity.Length > 0 ? unity : "?") + ", the game runs " + Application.unityVersion + ": rebuild it in that editor";
				return false;
			}
			if (!burstOk)
			{
				Status = "the pair was built with another Burst package (its Unity.Burst.dll has " + Field(json, "unityBurstBytes") + " bytes, the game's " + burstBytes + "): rebuild it with the game's Burst";
				return false;
			}
			if (!coreOk)
			{
				Status = "the pair was built against another UnityEngine.CoreModule (" + Field(json, "coreModuleBytes") + " bytes, the game's " + coreBytes + "): rebuild it in the game's Unity";
				return false;
			}
			if (!filesOk)
			{
				Status = ManagedFile + " or " + NativeFile + " is not what " + ManifestFile + " lists: not one build (copy all three together)";
				return false;
			}
			// Hashing reads both files whole, so it runs only after the cheaper checks have
			// passed.
			ManagedSha256 = Sha256(managed);
			NativeSha256 = Sha256(native);
			if (!String.Equals(ManagedSha256, managedHash, StringComparison.OrdinalIgnoreCase)
				|| !String.Equals(NativeSha256, nativeHash, StringComparison.OrdinalIgnoreCase))
			{
				Status = ManagedFile + " or " + NativeFile + " differs from what " + ManifestFile + " lists: not one build (copy all three together)";
				return false;
			}
			return true;
		}

		/// <summary>
		/// One top-level value of a flat JSON object: strings without the quotes, numbers as text.
		/// The scan takes the first occurrence of the quoted name.
		/// </summary>
		private static string Field(string json, string name)
		{
			// For example, in {"unity": "x", "apiVersion": 3}, the name apiVersion yields "3" and
			// unity yields "x". A missing name or colon yields "".
			string key = "\"" + name + "\"";
			int at = json.IndexOf(key, StringComparison.Ordinal);
			if (at < 0)
				return "";
			int colon = json.IndexOf(':', at + key.Length);
			if (colon < 0)
				return "";
			int start = colon + 1;
			while (start < json.Length && char.IsWhiteSpace(json[start]))
				start++;
			if (start < json.Length && json[start] == '"')
			{
				// A string value ends at the next quote.
				int end = json.IndexOf('"', start + 1);
				return end < 0 ? "" : json.Substring(start + 1, end - start - 1);
			}
			int stop = start;
			// A bare value ends at a comma, a closing brace or whitespace.
			while (stop < json.Length && json[stop] != ',' && json[stop] != '}' && !char.IsWhiteSpace(json[stop]))
				stop++;
			return json.Substring(start, stop - start);
		}

		/// <summary>Byte length of a file, or -1 when it cannot be read (a pair too old to carry the field simply fails to match).</summary>
		private static long FileBytes(string path)
		{
			try
			{
				// -1 for a missing path, so a manifest size never matches a file that is not
				// there.
				return path != null && File.Exists(path) ? new FileInfo(path).Length : -1;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		/// <summary>Lower-case hex sha256 over a file's bytes.</summary>
		private static string Sha256(string path)
		{
			using var sha = new SHA256Managed();
			using FileStream stream = File.OpenRead(path);
			return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
		}

		/// <summary>Runs every parameterless static method of the assembly that carries [RuntimeInitializeOnLoadMethod]. Returns how many ran.</summary>
		private static int RunInitializers(Assembly asm)
		{
			int ran = 0;
			Type[] types;
			try
			{
				types = asm.GetTypes();
			}
			catch (ReflectionTypeLoadException error)
			{
				// Types that loaded are still searched when others fail.
				types = error.Types.Where(t => t != null).ToArray();
			}
			foreach (Type type in types)
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
				{
					if (method.GetParameters().Length != 0 || method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length == 0)
						continue;
					try
					{
						method.Invoke(null, null);
						ran++;
					}
					catch (Exception error)
					{
						EnginePlugin.Log?.LogWarning("BurstBootstrap: initialiser " + type.FullName + "." + method.Name + " threw: " + (error.InnerException ?? error).Message);
					}
				}
			return ran;
		}

		/// <summary>The state on one line.</summary>
		public static string Report()
		{
			return (BurstActive ? "active" : "inactive") + " (" + Status + "); switch " + (s_feature.On ? "on" : "off")
				+ ", files " + (FoundIn ?? "not found")
				+ ", built " + (Built ?? "-") + ", sha256 " + Short(ManagedSha256) + " / " + Short(NativeSha256)
				+ ", BurstCompiler.IsEnabled " + (BurstCompilerChecked ? BurstCompilerEnabled.ToString() : "not read")
				+ ", library " + (LibraryLoaded ? "loaded" : "not loaded")
				+ ", assembly " + (AssemblyLoaded ? "loaded" : "not loaded") + ", initialisers " + Initializers
				+ ", probe " + Mode(ProbeMode) + ", layout " + Layout(ProbeLayout) + " vs " + Layout(ExpectedLayout)
				+ ", jobs " + Jobs()
				+ ", known answer " + KnownAnswerResult + ", " + ActivationMs.ToString("F1") + " ms"
				+ "; culls Burst " + CullsBurst + ", managed " + CullsManaged + ", spheres " + CullSpheres;
		}

		private static string Mode(int mode)
		{
			switch (mode)
			{
				case 2:
					return "managed";
				case 1:
					return "Burst";
				case -1:
					return "failed";
				default:
					// 0 is the default before any probe has run.
					return mode == 0 ? "not run" : ("unknown " + mode);
			}
		}

		private static string Jobs()
		{
			return JobNames == null || JobModes == null
				? "not run"
				: string.Join(", ", JobNames.Select((name, i) => name + " " + Mode(i < JobModes.Length ? JobModes[i] : 0)));
		}

		private static string Short(string sha)
		{
			// Only the first 16 hex digits are shown.
			return sha?.Substring(0, Math.Min(16, sha.Length)) ?? "-";
		}

		private static string Layout(int[] slots)
		{
			// Trailing zero slots are dropped. For example, {3, 2, 0, 0} shows as "3/2".
			return slots == null ? "-" : string.Join("/", slots.Reverse().SkipWhile(v => v == 0).Reverse());
		}

		public static string FoundIn;
		public static string Built;
		public static string ManagedSha256;
		public static string NativeSha256;
		public static bool LibraryLoaded;
		public static bool AssemblyLoaded;
		public static bool LayoutMatches;
		public static int ProbeMode;
		public static int[] ProbeLayout;
		public static int[] ExpectedLayout;
		public static string[] JobNames;
		public static int[] JobModes;
		public static bool BurstCompilerChecked;
		public static bool BurstCompilerEnabled;
		public static int Initializers;
		public static double ActivationMs;
		public static int KnownAnswerCulls;
		public static int KnownAnswerSpheres;
		public static double KnownAnswerMs;
		public static string KnownAnswerResult = "not run";

		/// <summary>The managed twin of the Burst cull: one batch of spheres against six planes.</summary>
		private struct ManagedCullJob : IJobFor
		{
			[ReadOnly] public NativeArray<float4> Spheres;
			[ReadOnly] public NativeArray<float4> Planes;
			[NativeDisableParallelForRestriction] public NativeArray<int> Visible;
			public NativeArray<int> BatchCounts;
			public int BatchSize;

			public void Execute(int batch)
			{
				float4 p0 = Planes[0], p1 = Planes[1], p2 = Planes[2], p3 = Planes[3], p4 = Planes[4], p5 = Planes[5];
				int start = batch * BatchSize;
				// The last batch may be short. For example, 150 spheres in batches of 64 give
				// batch 2 the range 128..150.
				int end = start + math.min(BatchSize, Spheres.Length - start);
				int count = 0;
				for (int i = start; i < end; i++)
				{
					float4 s = Spheres[i];
					float negative = -s.w;
					// Written as !(d < -r) rather than d >= -r, so a NaN distance keeps the sphere
					// visible. The Burst twin must decide the same way on NaN for the known-answer
					// gate to pass.
					if (!(Distance(p0, s) < negative) && !(Distance(p1, s) < negative) && !(Distance(p2, s) < negative)
						&& !(Distance(p3, s) < negative) && !(Distance(p4, s) < negative) && !(Distance(p5, s) < negative))
						Visible[start + count++] = i;
				}
				BatchCounts[batch] = count;
			}

			// plane.x*point.x + plane.y*point.y + plane.z*point.z + plane.w, in that order
			internal static float Distance(float4 plane, float4 sphere)
			{
				return plane.x * sphere.x + plane.y * sphere.y + plane.z * sphere.z + plane.w;
			}
		}

		/// <summary>Concatenates the batches' verdicts in order.</summary>
		private struct ManagedCompactJob : IJob
		{
			public NativeArray<int> Visible;
			[ReadOnly] public NativeArray<int> BatchCounts;
			public NativeArray<int> VisibleCount;
			public int BatchSize;

			public void Execute()
			{
				int total = 0;
				for (int batch = 0; batch < BatchCounts.Length; batch++)
				{
					int start = batch * BatchSize;
					int count = BatchCounts[batch];
					// total never exceeds start, so the copy only moves entries down. Copying
					// upward in i never overwrites an entry before it is read. When start ==
					// total, the batch is already in place.
					if (start != total)
						for (int i = 0; i < count; i++)
							Visible[total + i] = Visible[start + i];
					total += count;
				}
				VisibleCount[0] = total;
			}
		}

		/// <summary>
		/// (count / batchSize) rounded up: the batch counts array each job is scheduled with.
		/// </summary>
		public static int BatchCount(int length, int batchSize)
		{
			// For example, 150 and 64 give 2 + 1 = 3, and 0 spheres give 0 batches. batchSize must
			// be positive, or the division throws.
			return length / batchSize + (length % batchSize == 0 ? 0 : 1);
		}

		/// <summary>The six GeometryUtility planes into the twin's float4 layout (normal.xyz, distance = w).</summary>
		public static void WritePlanes(Plane[] planes, NativeArray<float4> into)
		{
			if (planes == null || planes.Length != 6 || into.Length != 6)
				throw new ArgumentException("6 planes into 6 slots");
			for (int i = 0; i < 6; i++)
				into[i] = new float4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
		}

		/// <summary>
		/// Schedules the cull of spheres (xyz, radius) against six planes in WritePlanes's layout, in
		/// batches of `batchSize`: as Burst code when the pair is active, else as managed code.
		/// </summary>
		/// <remarks>
		/// visible needs a slot per sphere, batchCounts one count per batch and visibleCount one value;
		/// read them after the returned handle completes, and keep the inputs alive until then.
		/// </remarks>
		public static JobHandle ScheduleCull(NativeArray<float4> spheres, NativeArray<float4> planes,
			NativeArray<int> visible, NativeArray<int> batchCounts, NativeArray<int> visibleCount,
			int batchSize = DefaultBatchSize, JobHandle dependsOn = default)
		{
			CheckCullArguments(spheres.Length, planes.Length, visible.Length, batchCounts.Length, visibleCount.Length, batchSize);
			// Ensure activates only on the main thread. A first call from another thread leaves
			// Burst untried and runs this cull as managed code.
			if (!s_activated)
				Ensure();
			CullSpheres += spheres.Length;
			// Read once, so the null check and the call use the same delegate.
			CullScheduler burst = s_burstCull;
			JobHandle handle;
			if (BurstActive && burst != null)
			{
				CullsBurst++;
				handle = burst(spheres, planes, visible, batchCounts, visibleCount, batchSize, dependsOn);
			}
			else
			{
				CullsManaged++;
				handle = ScheduleManagedCull(spheres, planes, visible, batchCounts, visibleCount, batchSize, dependsOn);
			}
			// Starts the scheduled jobs on the workers now, instead of when something first waits
			// on them.
			JobHandle.ScheduleBatchedJobs();
			return handle;
		}

		private static JobHandle ScheduleManagedCull(NativeArray<float4> spheres, NativeArray<float4> planes,
			NativeArray<int> visible, NativeArray<int> batchCounts, NativeArray<int> visibleCount,
			int batchSize, JobHandle dependsOn)
		{
			JobHandle cull = new ManagedCullJob
			{
				Spheres = spheres,
				Planes = planes,
				Visible = visible,
				BatchCounts = batchCounts,
				BatchSize = batchSize,
			}.ScheduleParallel(batchCounts.Length, 1, dependsOn);
			return new ManagedCompactJob
			{
				Visible = visible,
				BatchCounts = batchCounts,
				BatchSize = batchSize,
				VisibleCount = visibleCount,
			}.Schedule(cull);
		}

		/// <summary>Times the managed cull and, when the pair is usable, the Burst cull over random spheres, and compares their indices.</summary>
		public static string LabCullBench(int count = 20000, int reps = 20, int batchSize = DefaultBatchSize)
		{
			BenchArrays arrays = default;
			arrays.batchSize = batchSize;
			arrays.reps = reps;
			if (Thread.CurrentThread.ManagedThreadId != s_mainThread)
				return "main thread only";
			// A count of 0 is allowed and gives zero batches.
			if (count < 0 || arrays.reps <= 0 || arrays.batchSize <= 0)
				return "count >= 0, reps > 0, batchSize > 0";
			Ensure();
			Plane[] planes = new Plane[6];
			Matrix4x4 view = Matrix4x4.TRS(new Vector3(0f, 10f, 0f), Quaternion.Euler(10f, 30f, 0f), Vector3.one).inverse;
			GeometryUtility.CalculateFrustumPlanes(Matrix4x4.Perspective(60f, 16f / 9f, 0.3f, 500f) * view, planes);
			var random = new System.Random(12345);
			try
			{
				arrays.spheres = new NativeArray<float4>(count, Allocator.Persistent);
				arrays.planes = new NativeArray<float4>(6, Allocator.Persistent);
				arrays.visible = new NativeArray<int>(count, Allocator.Persistent);
				// Sized exactly as CheckCullArguments would require.
				arrays.counts = new NativeArray<int>(BatchCount(count, arrays.batchSize), Allocator.Persistent);
				arrays.total = new NativeArray<int>(1, Allocator.Persistent);
				WritePlanes(planes, arrays.planes);
				for (int i = 0; i < count; i++)
					arrays.spheres[i] = new float4(
						(float)(random.NextDouble() * 1200 - 600), (float)(random.NextDouble() * 200 - 50),
						(float)(random.NextDouble() * 1200 - 600), (float)(random.NextDouble() * 20));
				double managedMs = Time(ScheduleManagedCull, out int[] managedResult, ref arrays);
				string report = string.Format("cull bench {0} spheres, batch {1}, {2} reps: managed {3:F3} ms ({4} visible)",
					count, arrays.batchSize, arrays.reps, managedMs, managedResult.Length);
				if (s_usable && s_burstCull != null)
				{
					double burstMs = Time(s_burstCull, out int[] burstResult, ref arrays);
					// Max keeps the ratio finite when a Burst run measures as zero.
					report += string.Format(", Burst {0:F3} ms ({1} visible), {2:F1}x, ", burstMs, burstResult.Length, managedMs / Math.Max(burstMs, 1e-6))
						+ "indices " + (burstResult.SequenceEqual(managedResult) ? "equal" : "DIFFER");
				}
				else
					report += ", no Burst: " + Status;
				return report;
			}
			finally
			{
				// Only the arrays that were allocated before an exception are disposed.
				if (arrays.spheres.IsCreated)
					arrays.spheres.Dispose();
				if (arrays.planes.IsCreated)
					arrays.planes.Dispose();
				if (arrays.visible.IsCreated)
					arrays.visible.Dispose();
				if (arrays.counts.IsCreated)
					arrays.counts.Dispose();
				if (arrays.total.IsCreated)
					arrays.total.Dispose();
			}
		}

		/// <summary>Checks every argument the jobs index by, before anything is scheduled: a Burst job cannot throw.</summary>
		private static void CheckCullArguments(int spheres, int planes, int visible, int batchCounts, int visibleCount, int batchSize)
		{
			if (batchSize <= 0)
				throw new ArgumentOutOfRangeException(nameof(batchSize), batchSize, "must be positive");
			if (planes != 6)
				throw new ArgumentException("planes must hold 6 planes, has " + planes);
			// Every sphere may be visible, and each batch writes its indices at its own start
			// offset.
			if (visible < spheres)
				throw new ArgumentException("visible must hold " + spheres + " indices, has " + visible);
			int batches = BatchCount(spheres, batchSize);
			if (batchCounts != batches)
				throw new ArgumentException("batchCounts must hold " + batches + " counts, has " + batchCounts);
			if (visibleCount < 1)
				throw new ArgumentException("visibleCount must hold 1 value");
		}

		/// <summary>The batch sizes the known-answer sets are culled with, by the Burst and the managed twin.</summary>
		private static readonly int[] s_knownAnswerBatches = { 1, 7, 64 };

		private static string KnownAnswer(CullScheduler burst)
		{
			KnownAnswerCulls = KnownAnswerSpheres = 0;
			Plane[] planes = new Plane[6];
			Matrix4x4 view = Matrix4x4.TRS(new Vector3(0f, 10f, 0f), Quaternion.Euler(10f, 75f, 0f), Vector3.one).inverse;
			GeometryUtility.CalculateFrustumPlanes(Matrix4x4.Perspective(60f, 16f / 9f, 0.3f, 500f) * view, planes);
			float4[] planeValues = new float4[6];
			for (int i = 0; i < planes.Length; i++)
				planeValues[i] = new float4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
			var random = new System.Random(KnownAnswerSeed);
			// 201 random spheres plus up to 100 triples, for 501 slots.
			float4[] spheres = new float4[KnownAnswerRandom + KnownAnswerTangent * 3];
			int count = 0;
			for (int i = 0; i < KnownAnswerRandom; i++)
				spheres[count++] = new float4(
					(float)(random.NextDouble() * 1200 - 600), (float)(random.NextDouble() * 200 - 50),
					(float)(random.NextDouble() * 1200 - 600), (float)(random.NextDouble() * 20));
			// spheres outside exactly one plane, with the radius at that distance and one ulp either side
			for (int tries = 0; count < spheres.Length && tries < 100000; tries++)
			{
				float4 center = new float4(
					(float)(random.NextDouble() * 1200 - 600), (float)(random.NextDouble() * 200 - 50),
					(float)(random.NextDouble() * 1200 - 600), 0);
				int outsidePlane = -1, outsideCount = 0;
				for (int i = 0; i < 6; i++)
					if (ManagedCullJob.Distance(planeValues[i], center) < 0)
					{
						outsidePlane = i;
						outsideCount++;
					}
				// Only centres outside exactly one plane are kept, so that plane alone decides
				// each triple's verdict.
				if (outsideCount != 1)
					continue;
				float outside = -ManagedCullJob.Distance(planeValues[outsidePlane], center);
				// Keeps the radius a positive value well away from zero, so the one-ulp steps
				// below land on the adjacent floats on both sides.
				if (outside < 0.001f)
					continue;
				spheres[count++] = new float4(center.xyz, outside);
				// Reinterpreting a positive float's bits as an int and stepping by one gives the
				// next float down or up. The three radii are exact, one ulp short and one ulp
				// over. A sphere is culled when Distance < -radius, and here Distance is exactly
				// -outside. So radius = outside stays visible, outside minus one ulp is culled,
				// and outside plus one ulp is visible.
				spheres[count++] = new float4(center.xyz, math.asfloat(math.asint(outside) - 1));
				spheres[count++] = new float4(center.xyz, math.asfloat(math.asint(outside) + 1));
			}
			string verdict = KnownAnswerSet(burst, "frustum", planeValues, spheres, count);
			if (verdict != null)
				return verdict;

			// planes and spheres where the distance's rounding decides the verdict
			var hit = new float4(0, 0, 0, 1);
			// A hit plane (0,0,0,1) gives a distance of 1 for every sphere, which is never below
			// -radius for radius >= 0. Only the first two planes can cull here.
			float4[] strictPlanes =
			{
				new float4(-1.00024414f, 0, 0, 1.00048828f), new float4(1, 0.00024414062f, 0.00024414062f, -1.0000001f),
				hit, hit, hit, hit,
			};
			float4[] strictSpheres = new float4[9];
			// The same three spheres repeat three times (9 in all), so each batch size of 1, 7 and
			// 64 sees them at different offsets within a batch.
			for (int i = 0; i < strictSpheres.Length; i += 3)
			{
				strictSpheres[i] = new float4(1.00024414f, 0, 0, 0);
				strictSpheres[i + 1] = new float4(1, 0.00024414062f, 0.00024414062f, 0);
				strictSpheres[i + 2] = new float4(0, 0, 0, 2f);
			}
			return KnownAnswerSet(burst, "rounding", strictPlanes, strictSpheres, strictSpheres.Length);
		}

		private static string KnownAnswerSet(CullScheduler burst, string name, float4[] planeValues, float4[] sphereValues, int count)
		{
			NativeArray<float4> spheres = default, planes = default;
			NativeArray<int> visible = default, counts = default, total = default;
			NativeArray<int> managedVisible = default, managedCounts = default, managedTotal = default;
			try
			{
				spheres = new NativeArray<float4>(count, Allocator.TempJob);
				planes = new NativeArray<float4>(6, Allocator.TempJob);
				visible = new NativeArray<int>(count, Allocator.TempJob);
				// Sized by count, which bounds the batch count for every batch size of at least 1.
				// The sub-array below is cut to exactly BatchCount, because the job runs one batch
				// per entry of batchCounts.
				counts = new NativeArray<int>(count, Allocator.TempJob);
				managedVisible = new NativeArray<int>(count, Allocator.TempJob);
				managedCounts = new NativeArray<int>(count, Allocator.TempJob);
				total = new NativeArray<int>(1, Allocator.TempJob);
				managedTotal = new NativeArray<int>(1, Allocator.TempJob);
				for (int i = 0; i < count; i++)
					spheres[i] = sphereValues[i];
				for (int i = 0; i < 6; i++)
					planes[i] = planeValues[i];
				KnownAnswerSpheres += count;
				foreach (int batch in s_knownAnswerBatches)
				{
					int batchCount = BatchCount(count, batch);
					// Both culls complete before the comparison. The visible arrays are reused
					// across batch sizes, so only the first total[0] entries are compared.
					burst(spheres, planes, visible, counts.GetSubArray(0, batchCount), total, batch, default).Complete();
					ScheduleManagedCull(spheres, planes, managedVisible, managedCounts.GetSubArray(0, batchCount), managedTotal, batch, default).Complete();
					KnownAnswerCulls++;
					// Totals are compared first, so the index loop reads only entries both twins
					// wrote.
					if (total[0] != managedTotal[0])
						return name + " set, batch " + batch + ": Burst " + total[0] + " visible, managed " + managedTotal[0];
					for (int i = 0; i < total[0]; i++)
						if (visible[i] != managedVisible[i])
							return name + " set, batch " + batch + ": visible[" + i + "] is sphere " + visible[i] + " with Burst, " + managedVisible[i] + " managed";
				}
				return null;
			}
			finally
			{
				if (spheres.IsCreated)
					spheres.Dispose();
				if (planes.IsCreated)
					planes.Dispose();
				if (visible.IsCreated)
					visible.Dispose();
				if (counts.IsCreated)
					counts.Dispose();
				if (managedVisible.IsCreated)
					managedVisible.Dispose();
				if (managedCounts.IsCreated)
					managedCounts.Dispose();
				if (total.IsCreated)
					total.Dispose();
				if (managedTotal.IsCreated)
					managedTotal.Dispose();
			}
		}

		/// <summary>Runs the cull once untimed, then times `reps` runs; returns the milliseconds per run and the visible indices.</summary>
		private static double Time(CullScheduler schedule, out int[] result, ref BenchArrays a)
		{
			// the first call may pay compilation, so it is not timed
			schedule(a.spheres, a.planes, a.visible, a.counts, a.total, a.batchSize, default).Complete();
			var clock = Stopwatch.StartNew();
			for (int rep = 0; rep < a.reps; rep++)
				schedule(a.spheres, a.planes, a.visible, a.counts, a.total, a.batchSize, default).Complete();
			// The average per run over reps, which is always positive here.
			double milliseconds = clock.Elapsed.TotalMilliseconds / a.reps;
			// Only the first total entries are the compacted visible indices.
			result = a.visible.GetSubArray(0, a.total[0]).ToArray();
			return milliseconds;
		}

		private struct BenchArrays
		{
			public NativeArray<float4> spheres;
			public NativeArray<float4> planes;
			public NativeArray<int> visible;
			public NativeArray<int> counts;
			public NativeArray<int> total;
			public int batchSize;
			public int reps;
		}
	}
}
