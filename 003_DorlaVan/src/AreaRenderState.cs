/*
 * Captures the game's directional light, fog, ambient, cloud material and global shader values in
 * Begin, lets callers push other value sets with Apply, and puts the captured set back with ToGame
 * or End. Apply compares each field with the set it last wrote and writes only the fields that
 * differ, adding the write count to LabWrites and counting calls that wrote nothing in LabSkipped.
 * Begin must run first, because Apply, ToGame and End do nothing until then. Find and Keep form a
 * cache of Values keyed by environment and wet value, valid only within the batch started by the
 * latest Begin.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DorlaVan;
internal static class AreaRenderState
{
	/// <summary>
	/// One complete set of render inputs: s_game holds the set captured in Begin, and s_cur holds
	/// the set Apply last wrote.
	/// </summary>
	internal struct Values
	{
		public Quaternion LightRot;

		public float LightIntensity;

		public Color LightColor;

		public Color FogColor;

		public float FogDensity;

		public Color Ambient;

		public float CloudRain;

		public float CloudOpacity;

		public Vector4 SkyDir;

		public Vector4 SunDir;

		public Color SunFog;

		public Color SunCol;

		public Color AmbientGlobal;

		public float Wet;

		public float Aurora;

		public Vector4 Wind1;

		public Vector4 Wind2;

		public Vector4 WindForce;
	}

	private sealed class Snapshot
	{
		public EnvSetup Env;

		public float Wet;

		public Values V;
	}

	private static readonly int s_skyboxSunDir = Shader.PropertyToID("_SkyboxSunDir");

	private static readonly int s_sunDir = Shader.PropertyToID("_SunDir");

	private static readonly int s_sunFogColor = Shader.PropertyToID("_SunFogColor");

	private static readonly int s_sunColor = Shader.PropertyToID("_SunColor");

	private static readonly int s_ambientColor = Shader.PropertyToID("_AmbientColor");

	private static readonly int s_wet = Shader.PropertyToID("_Wet");

	private static readonly int s_aurora = Shader.PropertyToID("_AuroraStrength");

	private static readonly int s_rain = Shader.PropertyToID("_Rain");

	private static readonly int s_opacity = Shader.PropertyToID("_Opacity");

	private static readonly int s_wind1 = Shader.PropertyToID("_GlobalWind1");

	private static readonly int s_wind2 = Shader.PropertyToID("_GlobalWind2");

	private static readonly int s_windForce = Shader.PropertyToID("_GlobalWindForce");

	internal static Values s_game;

	/// <summary>
	/// Apply's comparison baseline. Begin resets it to s_game, so the first Apply writes only the
	/// fields that differ from the captured values.
	/// </summary>
	private static Values s_cur;

	private static Material s_clouds;

	private static bool s_open;

	/// <summary>
	/// Each Begin raises this, which makes every snapshot kept under an earlier batch invisible to
	/// Find.
	/// </summary>
	private static int s_batch;

	/// <summary>
	/// Snapshot objects are reused across batches, so the list only grows; s_count marks how many
	/// are valid.
	/// </summary>
	private static readonly List<Snapshot> s_snapshots = new List<Snapshot>();

	/// <summary>
	/// Starting at -1 means no batch matches until Keep runs, since the first Begin sets s_batch to
	/// 1.
	/// </summary>
	private static int s_snapshotBatch = -1;

	internal static int LabWrites;

	internal static int LabSkipped;

	private static int s_count;

	internal static bool Open => s_open;

	internal static void Begin(EnvMan em)
	{
		Light dirLight = em.m_dirLight;
		s_game.LightRot = dirLight.transform.rotation;
		s_game.LightIntensity = dirLight.intensity;
		s_game.LightColor = dirLight.color;
		s_game.FogColor = RenderSettings.fogColor;
		s_game.FogDensity = RenderSettings.fogDensity;
		s_game.Ambient = RenderSettings.ambientLight;
		// Without a cloud renderer, the cloud fields keep whatever they held before, and Apply
		// skips cloud writes.
		s_clouds = ((!(em.m_clouds != null)) ? null : em.m_clouds.sharedMaterial);
		if (s_clouds != null)
		{
			s_game.CloudRain = s_clouds.GetFloat(s_rain);
			s_game.CloudOpacity = s_clouds.GetFloat(s_opacity);
		}
		s_game.SkyDir = Shader.GetGlobalVector(s_skyboxSunDir);
		s_game.SunDir = Shader.GetGlobalVector(s_sunDir);
		s_game.SunFog = Shader.GetGlobalColor(s_sunFogColor);
		s_game.SunCol = Shader.GetGlobalColor(s_sunColor);
		s_game.AmbientGlobal = Shader.GetGlobalColor(s_ambientColor);
		s_game.Wet = Shader.GetGlobalFloat(s_wet);
		s_game.Aurora = Shader.GetGlobalFloat(s_aurora);
		s_game.Wind1 = Shader.GetGlobalVector(s_wind1);
		s_game.Wind2 = Shader.GetGlobalVector(s_wind2);
		s_game.WindForce = Shader.GetGlobalVector(s_windForce);
		s_cur = s_game;
		s_open = true;
		s_batch++;
	}

	internal static void Apply(EnvMan em, in Values to)
	{
		if (!s_open)
		{
			return;
		}
		int n = 0;
		// When em or its light is null, the three light fields are not written.
		Light light = ((!(em != null)) ? null : em.m_dirLight);
		if (light != null)
		{
			if (!Eq(s_cur.LightRot, to.LightRot))
			{
				light.transform.rotation = to.LightRot;
				n++;
			}
			if (s_cur.LightIntensity != to.LightIntensity)
			{
				light.intensity = to.LightIntensity;
				n++;
			}
			if (!Eq(s_cur.LightColor, to.LightColor))
			{
				light.color = to.LightColor;
				n++;
			}
		}
		if (!Eq(s_cur.FogColor, to.FogColor))
		{
			RenderSettings.fogColor = to.FogColor;
			n++;
		}
		if (s_cur.FogDensity != to.FogDensity)
		{
			RenderSettings.fogDensity = to.FogDensity;
			n++;
		}
		if (!Eq(s_cur.Ambient, to.Ambient))
		{
			RenderSettings.ambientLight = to.Ambient;
			n++;
		}
		if (s_clouds != null)
		{
			if (s_cur.CloudRain != to.CloudRain)
			{
				s_clouds.SetFloat(s_rain, to.CloudRain);
				n++;
			}
			if (s_cur.CloudOpacity != to.CloudOpacity)
			{
				s_clouds.SetFloat(s_opacity, to.CloudOpacity);
				n++;
			}
		}
		if (!Eq(s_cur.SkyDir, to.SkyDir))
		{
			Shader.SetGlobalVector(s_skyboxSunDir, to.SkyDir);
			n++;
		}
		if (!Eq(s_cur.SunDir, to.SunDir))
		{
			Shader.SetGlobalVector(s_sunDir, to.SunDir);
			n++;
		}
		if (!Eq(s_cur.SunFog, to.SunFog))
		{
			Shader.SetGlobalColor(s_sunFogColor, to.SunFog);
			n++;
		}
		if (!Eq(s_cur.SunCol, to.SunCol))
		{
			Shader.SetGlobalColor(s_sunColor, to.SunCol);
			n++;
		}
		if (!Eq(s_cur.AmbientGlobal, to.AmbientGlobal))
		{
			Shader.SetGlobalColor(s_ambientColor, to.AmbientGlobal);
			n++;
		}
		if (s_cur.Wet != to.Wet)
		{
			Shader.SetGlobalFloat(s_wet, to.Wet);
			n++;
		}
		if (s_cur.Aurora != to.Aurora)
		{
			Shader.SetGlobalFloat(s_aurora, to.Aurora);
			n++;
		}
		if (!Eq(s_cur.Wind1, to.Wind1))
		{
			Shader.SetGlobalVector(s_wind1, to.Wind1);
			n++;
		}
		if (!Eq(s_cur.Wind2, to.Wind2))
		{
			Shader.SetGlobalVector(s_wind2, to.Wind2);
			n++;
		}
		if (!Eq(s_cur.WindForce, to.WindForce))
		{
			Shader.SetGlobalVector(s_windForce, to.WindForce);
			n++;
		}
		// The whole target becomes the baseline, including fields that were skipped because no
		// light or cloud material was present.
		s_cur = to;
		LabWrites += n;
		// If to equals s_cur in every field, n stays 0: LabWrites is unchanged and LabSkipped
		// rises by one.
		if (n == 0)
		{
			LabSkipped++;
		}
	}

	internal static void ToGame(EnvMan em)
	{
		if (s_open)
		{
			Apply(em, in s_game);
		}
	}

	internal static void End(EnvMan em)
	{
		if (s_open)
		{
			// With a null em, the captured values are not written back, but the state still
			// closes.
			if (em != null)
			{
				Apply(em, in s_game);
			}
			s_open = false;
			s_clouds = null;
		}
	}

	internal static bool Find(EnvSetup env, float wet, out Values v)
	{
		// This is a linear scan over the entries kept since the latest Begin. env is matched with
		// == and wet with exact float equality, and the first match wins.
		if (s_snapshotBatch == s_batch)
		{
			for (int i = 0; i < s_count; i++)
			{
				Snapshot snapshot = s_snapshots[i];
				if (snapshot.Env == env && snapshot.Wet == wet)
				{
					v = snapshot.V;
					return true;
				}
			}
		}
		v = default(Values);
		return false;
	}

	internal static void Keep(EnvSetup env, float wet, in Values v)
	{
		// The first Keep in a new batch discards old entries by resetting the count, not by
		// freeing objects.
		if (s_snapshotBatch != s_batch)
		{
			s_snapshotBatch = s_batch;
			s_count = 0;
		}
		// For example, with 3 pooled snapshots and s_count at 3, one new Snapshot is added and
		// s_count becomes 4. Duplicate keys are not checked.
		if (s_count == s_snapshots.Count)
		{
			s_snapshots.Add(new Snapshot());
		}
		Snapshot snapshot = s_snapshots[s_count++];
		snapshot.Env = env;
		snapshot.Wet = wet;
		snapshot.V = v;
	}

	/// <summary>
	/// Comparison is exact with no tolerance, so q and -q, which describe the same rotation, count
	/// as different and cause a write.
	/// </summary>
	private static bool Eq(Quaternion a, Quaternion b)
	{
		if (a.x == b.x && a.y == b.y && a.z == b.z)
		{
			return a.w == b.w;
		}
		return false;
	}

	private static bool Eq(Color a, Color b)
	{
		if (a.r == b.r && a.g == b.g && a.b == b.b)
		{
			return a.a == b.a;
		}
		return false;
	}

	private static bool Eq(Vector4 a, Vector4 b)
	{
		if (a.x == b.x && a.y == b.y && a.z == b.z)
		{
			return a.w == b.w;
		}
		return false;
	}

	/// <summary>
	/// Besides emptying the pool, this sets the batch to -1 so Find misses until the next Keep.
	/// </summary>
	internal static void Clear()
	{
		s_snapshots.Clear();
		s_count = 0;
		s_snapshotBatch = -1;
	}
}
