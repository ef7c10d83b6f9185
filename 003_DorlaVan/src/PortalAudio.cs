using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// Sound from the far side of a portal. Each frame every ZSFX sound playing near the far end of a
/// live portal gets a twin: a copy made from the original's own settings, placed where it would be
/// heard through the portal, in the direction of the portal and at the distance of the walk from the
/// listener to the portal and on from the far end to the source.
///
/// The twin follows the original's volume, pitch, clip and play position for as long as the original
/// is heard this way, and is returned to a pool in the first frame it is not.
///
/// While the camera has recently looked through a portal, a separate listener is placed where the
/// camera is on the other side and the game's own listener is switched off until that ends.
/// </summary>
internal sealed class PortalAudio
{
	static readonly HashSet<ZSFX> s_all = new();
	static readonly AccessTools.FieldRef<ZSFX, AudioSource> s_source =
		AccessTools.FieldRefAccess<ZSFX, AudioSource>("m_audioSource");

	readonly Dictionary<AudioSource, Twin> _twins = new();
	readonly Stack<AudioSource> _pool = new();
	readonly List<AudioSource> _drop = new();
	GameObject _root;
	AudioListener _ear;
	AudioListener _game;

	/// <summary>For the overlay. How many twins are heard right now.</summary>
	internal int Count => _twins.Count;

	/// <summary>What the overlay shows as "ear".</summary>
	internal Vector3 LabEar =>
		_ear != null && _ear.enabled ? _ear.transform.position :
		_game != null ? _game.transform.position : Vector3.zero;

	/// <summary>
	/// The HashSet keeps a repeated OnEnable from adding the same sound twice.
	/// </summary>
	internal static void Register(ZSFX sfx) => s_all.Add(sfx);
	internal static void Unregister(ZSFX sfx) => s_all.Remove(sfx);

	/// <summary>Every sound the game plays is known while it is enabled.</summary>
	[HarmonyPatch]
	static class Sources
	{
		[HarmonyPostfix, HarmonyPatch(typeof(ZSFX), "OnEnable")]
		static void On(ZSFX __instance) => Register(__instance);

		[HarmonyPostfix, HarmonyPatch(typeof(ZSFX), "OnDisable")]
		static void Off(ZSFX __instance) => Unregister(__instance);
	}

	/// <summary>
	/// Once a frame: places the ear, gives every sound near a live portal its twin and drops the
	/// twins whose sound was not heard this frame.
	/// </summary>
	internal void Update(PortalSystem sys, Camera cam)
	{
		// With sound off, every twin is dropped and the game's listener is handed back each frame.
		if (!Plugin.Sound.Value)
		{
			Clear();
			return;
		}
		PlaceEar(sys, cam);
		// The listener sounds are heard from: the portal ear while it is on, else the game's own.
		AudioListener ear = _ear != null && _ear.enabled ? _ear : _game;
		// With no listener the method returns before the drop pass, so earlier twins stay until a
		// frame with a listener.
		if (ear == null)
		{
			return;
		}
		Vector3 listener = ear.transform.position;
		int frame = Time.frameCount;
		IReadOnlyList<PortalLink> live = sys.Active;
		// With FarFlags.LinkScaling, HearNear does the scan with portal centres read once per
		// frame. The else branch does the same tests per source and per portal.
		if (live.Count > 0 && FarFlags.LinkScaling)
		{
			HearNear(live, listener, frame);
		}
		else if (live.Count > 0)
		{
			foreach (ZSFX sfx in s_all)
			{
				if (sfx == null)
				{
					continue;
				}
				AudioSource src = s_source(sfx);
				if (src == null || !src.isPlaying || src.spatialBlend <= 0f || src.clip == null)
				{
					continue;
				}
				Vector3 pos = src.transform.position;
				float reach = src.maxDistance;
				foreach (PortalLink link in live)
				{
					if (link == null || link.Partner == null)
					{
						continue;
					}
					// A portal beyond the sound's reach from the listener is skipped.
					Vector3 here = link.Frame.Center;
					Vector3 there = link.Partner.Frame.Center;
					if ((listener - here).sqrMagnitude > reach * reach)
					{
						continue;
					}

					if (Hear(src, link, pos, here, there, reach, listener, frame))
					{
						// A source is carried through the first portal that hears it; later
						// portals are not tried.
						break;
					}
				}
			}
		}

		// Whatever has stopped being heard is gone, twin included.
		_drop.Clear();
		// Keys are gathered first because the dictionary cannot change while it is enumerated.
		foreach (KeyValuePair<AudioSource, Twin> kv in _twins)
		{
			if (kv.Value.SeenFrame != frame)
			{
				_drop.Add(kv.Key);
			}
		}
		foreach (AudioSource src in _drop)
		{
			Twin twin = _twins[src];
			_twins.Remove(src);
			Give(twin.To);
		}
	}

	/// <summary>
	/// One source against a live portal. <paramref name="here"/>/<paramref name="there"/> are the
	/// centres of the near portal's frame and of its partner's frame.
	/// </summary>
	/// <returns>True if a twin carries it now.</returns>
	bool Hear(AudioSource src, PortalLink link, Vector3 at, Vector3 here, Vector3 there, float reach,
			  Vector3 ear, int frame)
	{
		// Within reach of the far end and at least as close to it as to the near end.
		if ((at - there).sqrMagnitude > reach * reach ||
			(at - there).sqrMagnitude > (at - here).sqrMagnitude)
		{
			return false;
		}

		// Where it shows: the source carried across from the partner's frame to this one.
		Vector3 show = PortalMath.Pair(link.Partner.Frame, link.Frame).MultiplyPoint3x4(at);
		float ownDistance = Vector3.Distance(ear, here);
		// heard is the walk from the listener to the near centre plus from the far centre to the
		// source. For example, 4 m plus 6 m gives 10 m, so with a maxDistance of 8 there is no
		// twin.
		float heard = ownDistance + Vector3.Distance(at, there);
		if (heard > reach)
		{
			return false;
		}

		// Close to the portal the direction is where it shows; further off it turns towards the portal.
		Vector3 toShow = (show - ear).normalized;
		// Within 1 cm of the portal centre its direction is undefined, so the shown direction is
		// used instead.
		Vector3 toPortal = ownDistance > .01f ? (here - ear) / ownDistance : toShow;
		// InverseLerp gives 0 at 1 m or closer and 1 at 3 m or more. At 2 m from the portal, the
		// direction lies halfway between where the source shows and the portal. The twin is placed
		// at the walking distance along that direction.
		Vector3 point = ear + Vector3.Slerp(toShow, toPortal, Mathf.InverseLerp(1f, 3f, ownDistance)) * heard;
		if (!_twins.TryGetValue(src, out Twin twin))
		{
			// Fresh: loop, level, curve and the rest all copied, then the same second into it.
			twin = new Twin { From = src, To = Take(), Link = link };
			Copy(src, twin.To);
			// The start is clamped 10 ms short of the clip's end so the time set never lands on or
			// past the end.
			twin.To.time = Mathf.Min(src.time, src.clip.length - .01f);
			twin.To.Play();
			_twins[src] = twin;
			LabMade++;
		}

		// Link and frame are refreshed on every hit, so the twin survives the drop pass at the end
		// of Update.
		twin.Link = link;
		twin.SeenFrame = frame;
		Follow(twin, point);
		LabLastHeard =
			$"{src.clip.name} {Vector3.Angle(point - ear, here - ear):0} deg off its portal " +
			$"({ownDistance:0.0} m away), " +
			$"{heard:0.0} m by the way through (straight to where it shows " +
			$"{Vector3.Distance(show, ear):0.0} m, {Vector3.Angle(show - ear, here - ear):0} deg off)";
		return true;
	}

	/// <summary>One scan for all sources: portal centres and partner centres are read once per
	/// frame rather than once per source.</summary>
	void HearNear(IReadOnlyList<PortalLink> live, Vector3 ear, int frame)
	{
		int n = 0;
		// nearest lets a source whose reach falls short of every portal be skipped in one test.
		float nearest = float.MaxValue;
		for (int l = 0; l < live.Count; l++)
		{
			PortalLink link = live[l];
			if (link == null || link.Partner == null)
			{
				continue;
			}
			if (n == _near.Length)
			{
				// The array grows by doubling. It starts at 16 and n equals its length here, so n
				// is never zero.
				System.Array.Resize(ref _near, n * 2);
			}
			Vector3 here = link.Frame.Center;
			float dsq = (ear - here).sqrMagnitude;
			_near[n++] = new NearLink { Link = link, Here = here, There = link.Partner.Frame.Center, EarSq = dsq };
			nearest = Mathf.Min(nearest, dsq);
		}
		if (n == 0)
		{
			return;
		}

		foreach (ZSFX sfx in s_all)
		{
			if (sfx == null)
			{
				continue;
			}
			AudioSource src = s_source(sfx);
			if (src == null)
			{
				continue;
			}
			float reach = src.maxDistance;
			if (nearest > reach * reach || !src.isPlaying || src.spatialBlend <= 0f || src.clip == null)
			{
				continue;
			}
			Vector3 pos = src.transform.position;
			for (int l = 0; l < n; l++)
			{
				ref NearLink link = ref _near[l];
				if (link.EarSq > reach * reach)
				{
					continue;
				}
				if (Hear(src, link.Link, pos, link.Here, link.There, reach, ear, frame))
				{
					break;
				}
			}
		}
		// The entries are cleared so the array holds no links past this frame.
		System.Array.Clear(_near, 0, n);
	}

	/// <summary>
	/// Moves the twin to where it is heard and keeps its level, pitch, clip and play position with
	/// the original.
	/// </summary>
	static void Follow(Twin twin, Vector3 heard)
	{
		AudioSource from = twin.From;
		AudioSource to = twin.To;
		to.transform.position = heard;
		to.volume = from.volume;
		to.pitch = from.pitch;
		if (to.clip != from.clip)
		{
			// The original switched to another clip: start over with it.
			to.clip = from.clip;
			to.time = 0f;
			to.Play();
		}
		else if (Mathf.Abs(to.time - from.time) > .15f && from.time < from.clip.length - .05f)
		{
			// The original jumped or restarted: follow it.
			to.time = from.time;
		}
		// A stopped twin is started again for as long as the original is heard.
		if (!to.isPlaying)
		{
			to.Play();
		}
	}

	static void Copy(AudioSource from, AudioSource to)
	{
		to.clip = from.clip;
		to.loop = from.loop;
		to.volume = from.volume;
		to.pitch = from.pitch;
		to.spatialBlend = from.spatialBlend;
		to.rolloffMode = from.rolloffMode;
		to.minDistance = from.minDistance;
		to.maxDistance = from.maxDistance;
		to.spread = from.spread;
		to.dopplerLevel = from.dopplerLevel;
		to.priority = from.priority;
		to.panStereo = from.panStereo;
		to.outputAudioMixerGroup = from.outputAudioMixerGroup;
		to.bypassEffects = from.bypassEffects;
		to.bypassListenerEffects = from.bypassListenerEffects;
		to.bypassReverbZones = from.bypassReverbZones;
		to.reverbZoneMix = from.reverbZoneMix;
		// The rolloff curve only where the original uses a custom one.
		if (from.rolloffMode == AudioRolloffMode.Custom)
		{
			to.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
							  from.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
		}
		to.SetCustomCurve(AudioSourceCurveType.SpatialBlend,
						  from.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
		to.SetCustomCurve(AudioSourceCurveType.Spread, from.GetCustomCurve(AudioSourceCurveType.Spread));
	}

	/// <summary>A twin source from the pool, or a new one under the shared root object.</summary>
	AudioSource Take()
	{
		if (_pool.Count > 0)
		{
			AudioSource reused = _pool.Pop();
			// Pooled sources were deactivated in Give. They keep their parent and their last
			// settings until Copy overwrites them.
			reused.gameObject.SetActive(true);
			return reused;
		}
		if (_root == null)
		{
			_root = new GameObject("DorlaVanAudio");
			Object.DontDestroyOnLoad(_root);
		}
		GameObject holder = new("DorlaVanSoundTwin");
		holder.transform.SetParent(_root.transform, false);
		AudioSource source = holder.AddComponent<AudioSource>();
		// playOnAwake is off so that activating a new or pooled object does not start it before
		// Copy and Play.
		source.playOnAwake = false;
		return source;
	}

	void Give(AudioSource s)
	{
		if (s == null)
		{
			return;
		}
		s.Stop();
		s.clip = null;
		// The pooled object keeps its parent; it is only deactivated.
		s.gameObject.SetActive(false);
		_pool.Push(s);
	}

	/// <summary>
	/// While the camera has recently looked through a portal, the ear sits where the camera is on
	/// the other side and the game's listener is off; otherwise the game's listener is back on.
	/// </summary>
	void PlaceEar(PortalSystem sys, Camera cam)
	{
		// A destroyed or inactive listener is looked up again; the first listener that is not the
		// ear becomes the game's.
		if (_game == null || !_game.gameObject.activeInHierarchy)
		{
			_game = null;
			foreach (AudioListener l in Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
			{
				if (l != _ear)
				{
					_game = l;
					break;
				}
			}
		}

		if (_game == null || cam == null)
		{
			return;
		}

		// Suspended overrides recent looking through, and the game's listener comes back.
		bool rendered = sys.CameraThroughRecently && !PortalSystem.Suspended;
		if (rendered)
		{
			if (_ear == null)
			{
				if (_root == null)
				{
					_root = new GameObject("DorlaVanAudio");
					Object.DontDestroyOnLoad(_root);
				}
				GameObject g = new("DorlaVanEar");
				g.transform.SetParent(_root.transform, false);
				_ear = g.AddComponent<AudioListener>();
				// The ear is created disabled. The switch below turns the game's listener off
				// before the ear comes on, so two listeners are never on at once.
				_ear.enabled = false;
			}
			// The inverse of the camera matrix carries the camera's position and rotation across.
			Matrix4x4 inverse = sys.CameraMatrix.inverse;
			Vector3 inside = inverse.MultiplyPoint3x4(cam.transform.position);
			Quaternion turn = PortalMath.Rotation(inverse) * cam.transform.rotation;
			_ear.transform.SetPositionAndRotation(inside, turn);
			if (!_ear.enabled)
			{
				_game.enabled = false;
				_ear.enabled = true;
			}
			return;
		}
		if (_ear == null)
		{
			return;
		}

		// On the way back the ear goes off before the game's listener is turned on again.
		if (_ear.enabled)
		{
			_ear.enabled = false;
			_game.enabled = true;
		}
	}

	/// <summary>Drops every twin and gives the game its own listener back.</summary>
	internal void Clear()
	{
		foreach (Twin t in _twins.Values)
		{
			Give(t.To);
		}
		_twins.Clear();
		// The game's listener is turned back on only if the ear had taken over.
		if (_ear != null && _ear.enabled)
		{
			_ear.enabled = false;
			if (_game != null)
			{
				_game.enabled = true;
			}
		}
	}

	internal static int LabMade;
	internal static string LabLastHeard = "";

	sealed class Twin
	{
		public AudioSource From;
		public AudioSource To;
		public PortalLink Link;
		/// <summary>The last frame the original was heard; older twins are dropped.</summary>
		public int SeenFrame;
	}

	/// <summary>A live portal as the near scan sees it: its centre, its partner's centre and the
	/// squared distance to the ear.</summary>
	struct NearLink
	{
		public PortalLink Link;
		public Vector3 Here;
		public Vector3 There;
		public float EarSq;
	}

	/// <summary>
	/// This array is grown in HearNear as needed and never shrunk.
	/// </summary>
	NearLink[] _near = new NearLink[16];
}
