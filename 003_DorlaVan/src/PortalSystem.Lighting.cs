/*
 * Drives the effects that have to reach through portal windows: sun shafts, ambient occlusion,
 * point-light distance and ranking, and visibility tests for grass. Each frame PlanShafts records
 * mask draws into the _shaftMasks command buffer on the camera. PlanChains groups windows whose
 * far-side sun lands at the same screen spot, and ChainSky and MixShafts later blend with the MIX
 * pass of the material built by EnsureShaftsUtil. LightDistance and RankPerPlace share the
 * per-frame LightPlaces cache of the reference mirrored through nearby links. InsideWindowView and
 * InsideWindowViewNear test spheres against the renderer's frusta plus the "ahead" frusta from
 * PrepareAhead, and IndexViews files all views into a grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Debug = System.Diagnostics.Debug;

namespace DorlaVan
{
	public sealed partial class PortalSystem : MonoBehaviour
	{
		/// <summary>
		/// Re-plans which light-shaft chain belongs to whom.
		/// </summary>
		private void PlanShafts(Camera cam)
		{
			// Reset first so every early return leaves no chains and no frame stamp from the
			// previous frame; _shaftsFrame becomes the current frame only when planning reaches
			// the end.
			_chainCount = 0;
			_shaftsFrame = -1;
			_allMask = null;
			LabShaftChains = 0;

			// With the feature off, the command buffer is removed from its camera and per-window
			// far suns are forgotten.
			if (!WindowFlags.FarShafts)
			{
				// Leave the render loop as it was found: no work, and SunShafts untouched.
				DetachShaftMasks();
				if (_farSuns.Count > 0)
					_farSuns.Clear();
				return;
			}

			// The buffer is re-recorded every plan; whatever is recorded below replays at
			// AfterForwardAlpha on the camera it is attached to.
			_shaftMasks.Clear();
			SweepFarSuns();

			// The SunShafts lookup is cached per camera and repeated only when the camera changes
			// or the cached component reads as null.
			if (cam != _shaftsCamera || _shaftsOf == null)
			{
				_shaftsCamera = cam;
				_shaftsOf = cam.GetComponent<SunShafts>();
			}
			SunShafts shafts = _shaftsOf;
			if (shafts == null || !shafts.enabled || shafts.sunTransform == null)
				return;

			// Counts rendered windows and keeps the first one, whose material shader is used to
			// build the utility material.
			PortalWindow flat = null;
			int rendered = 0;
			for (int i = 0; i < _windows.Count; i++)
				if (_windows[i] != null && _windows[i].RenderedThisFrame)
				{
					rendered++;
					if (flat == null)
						flat = _windows[i];
				}
			// If nothing rendered, or that shader lacks a MIX or MASK pass, this returns before
			// the buffer is attached to the camera.
			if (rendered == 0 || !EnsureShaftsUtil(flat))
				return;
			AttachShaftMasks(cam);

			// The per-chain path needs the renderer's sky depth and window mask from this frame;
			// otherwise the else branch draws one mask of all rendered windows.
			bool want = _renderer.SkyDepthThisFrame && _renderer.SkyDepthTexture != null
				&& _renderer.WindowMaskTexture != null;
			int composite = 0;
			if (want)
			{
				_allMask = _renderer.WindowMaskTexture;
				PlanChains(cam, shafts);
				// One chain holding every rendered window needs no mask of its own.
				int assigned = 0;
				for (int c = 0; c < _chainCount; c++) assigned += _chains[c].Windows.Count;
				if (_chainCount == 1 && assigned == rendered)
				{
					_chains[0].Mask = null;
				}
				else
				{
					while (_chainMasks.Count < _chainCount) _chainMasks.Add(null);
					for (int c = 0; c < _chainCount; c++)
					{
						RenderTexture mask = _chainMasks[c] =
							ScreenMask(_chainMasks[c], cam);
						DrawMask(mask, _chains[c].Windows);
						_chains[c].Mask = mask;
						composite++;
					}
				}
			}
			else
			{
				// Fallback: a single R8 mask covering every rendered window, cleared to zero and
				// drawn with the MASK pass.
				_ownAllMask = ScreenMask(_ownAllMask, cam);
				_shaftMasks.SetRenderTarget(_ownAllMask);
				_shaftMasks.ClearRenderTarget(false, true, Color.clear);
				for (int i = 0; i < _windows.Count; i++)
				{
					PortalWindow w = _windows[i];
					if (w != null && w.RenderedThisFrame)
						_shaftMasks.DrawRenderer(w.Renderer, w.Material, 0, _maskPass);
				}
				LabShaftMasks++;
				_allMask = _ownAllMask;
				composite = 1;
			}

			// Once any mask was drawn, the buffer ends by pointing back at the camera target so
			// rendering after this event does not go into the last mask.
			if (composite > 0)
				_shaftMasks.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
			_shaftsFrame = Time.frameCount;
			LabShaftChains = _chainCount;
		}

		/// <summary>
		/// Places each rendered window's far-side sun on screen and merges windows whose suns
		/// coincide in position and colour into chains, sorted by largest window area and capped at
		/// MaxShaftChains.
		/// </summary>
		private void PlanChains(Camera cam, SunShafts shafts)
		{
			EnvMan env = EnvMan.instance;
			Light sunLight = env != null ? env.m_dirLight : null;
			Vector3 eye = cam.transform.position;
			Vector3 toward = shafts.sunTransform.position - eye;
			float dist = toward.magnitude;
			// With the sun transform at the eye there is no direction, and _chainCount stays at
			// the zero set by PlanShafts.
			if (dist < 0.001f)
				return;
			toward /= dist;
			// baked turns the light's reversed forward onto the actual eye-to-sun direction, so
			// far-sun directions and the fallback get the same offset the SunShafts sun has from
			// the light; without a light it is identity.
			Quaternion baked = sunLight != null
				? Quaternion.FromToRotation(-sunLight.transform.forward, toward)
				: Quaternion.identity;

			Matrix4x4 vp = cam.projectionMatrix * cam.worldToCameraMatrix;
			// Viewport-unit reach of a shaft: e.g. maxRadius 0.4 gives 0.42, and a sun at x 1.2
			// beside a window rect ending at x 0.7 is 0.5 away, so that window is skipped in lean
			// mode.
			float reachNdc = shafts.maxRadius + 0.02f;
			bool leanShafts = WindowFlags.LeanFixed && WindowFlags.LeanShafts;

			List<PortalLink> live = Live();
			int count = 0;
			for (int l = 0; l < live.Count; l++)
			{
				PortalWindow w = live[l].Window;
				if (!w.RenderedThisFrame || w.DepthTexture == null || w.Partner == null)
					continue;

				Color col;
				Vector3 fullFrom;
				// A recorded far sun for the window overrides both the shaft colour and the
				// direction.
				if (_farSuns.TryGetValue(w, out FarSun far))
				{
					col = far.Color;
					fullFrom = far.Toward;
				}
				else
				{
					col = shafts.sunColor;
					fullFrom = sunLight != null ? -sunLight.transform.forward : toward;
				}
				// The inverse pair rotation brings the far side's sun direction into this side's
				// space, and the sun point is placed at the same distance as the real sun.
				Quaternion cross = Quaternion.Inverse(PortalMath.Rotation(
					PortalMath.Pair(w.Frame, w.Partner.Frame)));
				Vector3 sun = eye + cross * (baked * fullFrom) * dist;

				Vector3 vp3 = cam.WorldToViewportPoint(sun);
				// Negative viewport z means the sun point lies behind the camera, so this window
				// casts no shafts.
				if (vp3.z < 0f)
					continue;
				if (leanShafts)
				{
					_renderer.ScreenRectOf(w, vp, out Rect sp);
					float ox = Mathf.Max(0f, Mathf.Max(sp.xMin - vp3.x, vp3.x - sp.xMax));
					float oy = Mathf.Max(0f, Mathf.Max(sp.yMin - vp3.y, vp3.y - sp.yMax));
					if (ox * ox + oy * oy >= reachNdc * reachNdc)
						continue;
				}

				ShaftChain chain = null;
				// The first chain within SameSunAt on both viewport axes and SameSunColor on each
				// of r, g and b takes the window.
				for (int i = 0; i < count; i++)
				{
					ShaftChain c = _chains[i];
					if (Mathf.Abs(c.At.x - vp3.x) < SameSunAt && Mathf.Abs(c.At.y - vp3.y) < SameSunAt
						&& Mathf.Abs(c.Color.r - col.r) < SameSunColor
						&& Mathf.Abs(c.Color.g - col.g) < SameSunColor
						&& Mathf.Abs(c.Color.b - col.b) < SameSunColor)
					{
						chain = c;
						break;
					}
				}
				if (chain == null)
				{
					// Chain objects are reused from earlier frames, so a newly claimed slot has
					// every field reset, including its window list.
					if (_chains.Count <= count)
						_chains.Add(new ShaftChain());
					chain = _chains[count++];
					chain.Sun = sun;
					chain.Color = col;
					chain.At = new Vector2(vp3.x, vp3.y);
					chain.Area = 0f;
					chain.Mask = null;
					chain.Windows.Clear();
				}
				chain.Windows.Add(w);
				// Area is the largest texture rect among the chain's windows and is the only sort
				// key below.
				chain.Area = Mathf.Max(chain.Area,
					w.TextureRect.width * w.TextureRect.height);
			}

			// Largest window area first; only the first four chains are kept.
			for (int i = 1; i < count; i++)
			{
				// Insertion sort, descending by Area; chains with equal area keep the order they
				// were found in.
				ShaftChain c = _chains[i];
				int j = i - 1;
				while (j >= 0 && _chains[j].Area < c.Area) { _chains[j + 1] = _chains[j]; j--; }
				_chains[j + 1] = c;
			}
			// Chains past the cap stay in _chains but are never read, since every loop stops at
			// _chainCount.
			_chainCount = Mathf.Min(count, MaxShaftChains);
		}

		/// <summary>
		/// Clears the mask to zero and draws only the given windows with the MASK pass, so the mask
		/// marks exactly the screen area those windows cover.
		/// </summary>
		private void DrawMask(RenderTexture mask, List<PortalWindow> windows)
		{
			_shaftMasks.SetRenderTarget(mask);
			_shaftMasks.ClearRenderTarget(false, true, Color.clear);
			for (int i = 0; i < windows.Count; i++)
				_shaftMasks.DrawRenderer(windows[i].Renderer, windows[i].Material, 0, _maskPass);
			LabShaftMasks++;
		}

		/// <summary>
		/// Only width and height are compared: a matching texture is returned as is, otherwise the
		/// old one is released and a depthless R8 texture at camera pixel size replaces it.
		/// </summary>
		private static RenderTexture ScreenMask(RenderTexture rt, Camera cam)
		{
			if (rt != null && rt.width == cam.pixelWidth && rt.height == cam.pixelHeight)
				return rt;
			if (rt != null)
				PortalMath.Kill(rt);
			return new RenderTexture(cam.pixelWidth, cam.pixelHeight, 0, RenderTextureFormat.R8)
			{
				name = "DorlaVan window sun mask"
			};
		}

		/// <summary>
		/// The utility material follows the window shader; when the shader changes the old material
		/// is destroyed and both pass indices looked up again, and FindPass yields -1 for a missing
		/// pass, which makes this return false.
		/// </summary>
		private bool EnsureShaftsUtil(PortalWindow w)
		{
			Shader shader = w != null && w.Material != null ? w.Material.shader : null;
			if (shader == null)
				return false;

			if (_shaftsUtil == null || _shaftsShader != shader)
			{
				if (_shaftsUtil != null)
					UnityEngine.Object.Destroy(_shaftsUtil);
				_shaftsShader = shader;
				_shaftsUtil = new Material(shader)
				{
					name = "DorlaVan window sun util",
					hideFlags = HideFlags.DontSave,
				};
				_mixPass = _shaftsUtil.FindPass("MIX");
				_maskPass = _shaftsUtil.FindPass("MASK");
			}

			return _mixPass >= 0 && _maskPass >= 0;
		}

		/// <summary>
		/// Attaching again to the same camera does nothing; a different camera first takes the
		/// buffer off the old one, so it is attached to at most one camera.
		/// </summary>
		private void AttachShaftMasks(Camera cam)
		{
			if (_shaftMasksOn != null && _shaftMasksOn == cam)
				return;
			DetachShaftMasks();
			cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _shaftMasks);
			_shaftMasksOn = cam;
		}

		/// <summary>
		/// Also clears the recorded commands, so a later attach starts from an empty buffer.
		/// </summary>
		private void DetachShaftMasks()
		{
			if (_shaftMasksOn != null)
				_shaftMasksOn.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _shaftMasks);
			_shaftMasksOn = null;
			_shaftMasks.Clear();
		}

		// Drops far suns not refreshed for 600 frames, checked every five seconds.
		private void SweepFarSuns()
		{
			if (Time.unscaledTime < _farSunsSweepAt)
				return;
			_farSunsSweepAt = Time.unscaledTime + 5f;
			// Stale keys are gathered first because removing from a Dictionary while enumerating
			// it throws; e.g. at frame 1000 every entry last refreshed before frame 400 goes.
			foreach (KeyValuePair<PortalWindow, FarSun> e in _farSuns)
				if (e.Value.Frame < Time.frameCount - 600)
					_farSunsGone.Add(e.Key);
			for (int i = 0; i < _farSunsGone.Count; i++)
				_farSuns.Remove(_farSunsGone[i]);
			_farSunsGone.Clear();
		}

		/// <summary>
		/// Without a chain mask, which means a single chain holds every rendered window, the shared
		/// sky depth is returned and temp stays null; otherwise temp is a GetTemporary texture that
		/// has to go back through RenderTexture.ReleaseTemporary.
		/// </summary>
		internal Texture ChainSky(ShaftChain c, out RenderTexture temp)
		{
			temp = null;
			RenderTexture sky = _renderer.SkyDepthTexture;
			if (c.Mask == null || sky == null)
				return sky;

			temp = RenderTexture.GetTemporary(sky.width, sky.height, 0,
				RenderTextureFormat.RFloat);
			temp.filterMode = FilterMode.Point;
			_shaftsUtil.SetTexture(s_rpInside, sky);
			_shaftsUtil.SetTexture(s_rpWindowMask, c.Mask);
			// Same MIX pass as MixShafts, with the one-texel near depth as the outside input and
			// the sky depth as the inside input, restricted by this chain's mask.
			UnityEngine.Graphics.Blit(NearDepth(), temp, _shaftsUtil, _mixPass);
			return temp;
		}

		internal void MixShafts(RenderTexture outside, Texture inside, Texture mask,
			RenderTexture destination)
		{
			_shaftsUtil.SetTexture(s_rpInside, inside);
			_shaftsUtil.SetTexture(s_rpWindowMask, mask);
			UnityEngine.Graphics.Blit(outside, destination, _shaftsUtil, _mixPass);
		}

		/// <summary>
		/// Builds once a 1x1 point-filtered float texture holding near-plane depth: 1 on reversed-Z
		/// platforms, 0 otherwise.
		/// </summary>
		private Texture2D NearDepth()
		{
			if (_nearDepth == null)
			{
				_nearDepth = new Texture2D(1, 1, TextureFormat.RFloat, false, true)
				{
					name = "DorlaVan near depth",
					filterMode = FilterMode.Point,
					hideFlags = HideFlags.DontSave,
				};
				_nearDepth.SetPixel(0, 0, new Color(SystemInfo.usesReversedZBuffer ? 1f : 0f, 0f, 0f, 0f));
				// Passing true as the second argument makes the texture non-readable and frees its
				// CPU copy after upload.
				_nearDepth.Apply(false, true);
			}
			return _nearDepth;
		}

		/// <summary>
		/// Releases every GPU resource the shaft code owns and resets the planning state, so the
		/// next PlanShafts rebuilds all of it.
		/// </summary>
		private void ClearShafts()
		{
			DetachShaftMasks();
			_shaftMasks.Release();
			for (int i = 0; i < _chainMasks.Count; i++)
				PortalMath.Kill(_chainMasks[i]);
			_chainMasks.Clear();
			PortalMath.Kill(_ownAllMask);
			_ownAllMask = null;
			PortalMath.Kill(_shaftsUtil);
			_shaftsUtil = null;
			PortalMath.Kill(_nearDepth);
			_nearDepth = null;
			_chainCount = 0;
			_shaftsFrame = -1;
			_farSuns.Clear();
		}

		// --- ambient occlusion ---------------------------------------------------------------------
		private void SyncOcclusion(GameCamera gameCamera)
		{
			AmplifyOcclusionEffect source = gameCamera.GetComponent<AmplifyOcclusionEffect>();
			bool enabled = Plugin.AmbientOcclusion.Value && source != null && source.enabled;
			_settings.EffectRadius = enabled
				? Mathf.Max(source.Radius, source.FadeEnabled ? source.FadeToRadius : 0f)
				: 0f;
			// The component is created only once occlusion is first wanted, and marked stale so
			// the first sync is a full copy.
			if (_occlusion == null)
			{
				if (!enabled)
					return;
				_occlusion = _renderer.Camera.gameObject.AddComponent<AmplifyOcclusionEffect>();
				_occlusionStale = true;
			}

			if (enabled)
			{
				bool noFilter = WindowFlags.DepthOnly;
				// A full reflective copy runs when lean mode is off, after staleness, a source
				// change or a DepthOnly toggle, or after five seconds; in between only five cheap
				// fields follow the source.
				if (!WindowFlags.LeanFixed || _occlusionStale || source != _occlusionFrom
					|| noFilter != _occlusionNoFilter || Time.unscaledTime >= _occlusionFullAt)
				{
					foreach (FieldInfo f in s_occlusionFields)
						f.SetValue(_occlusion, f.GetValue(source));
					_occlusionFrom = source;
					_occlusionStale = false;
					_occlusionFullAt = Time.unscaledTime + 5f;
				}
				else
				{
					_occlusion.Tint = source.Tint;
					_occlusion.Intensity = source.Intensity;
					_occlusion.FadeToTint = source.FadeToTint;
					_occlusion.Downsample = source.Downsample;
					_occlusion.SampleCount = source.SampleCount;
				}
				_occlusionNoFilter = noFilter;
				// Applied after the copy because a full copy would bring the source's filter
				// setting back.
				if (noFilter)
					_occlusion.FilterEnabled = false;
			}
			// Written only on change, so the component's enable state is not touched every frame.
			if (_occlusion.enabled != enabled)
				_occlusion.enabled = enabled;
		}

		private void GraphicsSettingsChanged()
		{
			// Forces the next SyncOcclusion to make a full copy.
			_occlusionStale = true;
		}

		private void BindRenderOrder()
		{
			_settings.GroupOf = RenderGroupKey;
			_renderer.BeforeGroup = GroupStarts;
			if (Plugin.Verbose != null)
				Plugin.Debug("Window renders grouped by environment: yes");
		}

		private static void GroupStarts(PortalWindow first)
		{
			LabRenderGroups++;
		}

		// Windows whose far side shows the same environment share a non-zero key.
		private int RenderGroupKey(PortalWindow w)
		{
			if (!WindowFlags.EnvGroups || !Plugin.FarWeather.Value || _main == null || w == null || w.Partner == null)
				return 0;
			Vector3 eye = _main.transform.position;
			float unused;
			EnvSetup env = FarEnvironment.Pick(
				PortalMath.View(w.Frame, w.Partner.Frame, eye, out unused).MultiplyPoint3x4(eye));
			if (env != null)
				return RuntimeHelpers.GetHashCode(env) & int.MaxValue | 1;
			return 0;
		}

		// Distance from the reference to a light, the shortest of the direct one and the ones
		// through each active link within reach.
		internal static float LightDistance(Vector3 reference, Vector3 light)
		{
			// Starts from the straight distance; every link path below can only lower it.
			float direct = Vector3.Distance(reference, light);
			try
			{
				PortalSystem pm = Instance;
				if (pm == null || Plugin.Enabled == null || !Plugin.Enabled.Value)
					return direct;
				if (FarFlags.LinkScaling)
				{
					// The squared minimum is taken over all mirrored places and square-rooted once
					// at the end.
					List<Vector3> places = pm.LightPlaces(reference);
					float best = float.MaxValue;
					for (int i = 0; i < places.Count; i++)
						best = Mathf.Min(best, (places[i] - light).sqrMagnitude);
					return places.Count > 0 ? Mathf.Min(direct, Mathf.Sqrt(best)) : direct;
				}
				float reach = LightReach;
				foreach (PortalLink link in pm._active)
				{
					if (link == null || link.Partner == null)
						continue;
					if (Vector3.Distance(reference, link.Frame.Center) > reach)
						continue;
					Vector3 mirrored = PortalMath.Pair(link.Frame, link.Partner.Frame)
						.MultiplyPoint3x4(reference);
					direct = Mathf.Min(direct, Vector3.Distance(mirrored, light));
				}
			}
			catch (Exception e)
			{
				// A failure is logged and the smallest distance found before it is returned.
				Plugin.Log.LogWarning("LightDistance: " + e.Message);
			}
			return direct;
		}

		/// <summary>
		/// The reference mirrored through each active link within reach; cached for the frame
		/// and the reference.
		/// </summary>
		private List<Vector3> LightPlaces(Vector3 reference)
		{
			// The cache hits only within the same frame and for a reference equal on every
			// component.
			if (_lightFrame == Time.frameCount && reference.Equals(_lightReference))
				return _lightPlaces;
			// Invalidated before rebuilding so an exception partway leaves no half-built list that
			// would match the cache check.
			_lightFrame = -1;
			_lightPlaces.Clear();
			float reach = LightReach;
			foreach (PortalLink link in _active)
			{
				if (link == null || link.Partner == null)
					continue;
				if (Vector3.Distance(reference, link.Frame.Center) > reach)
					continue;
				_lightPlaces.Add(PortalMath.Pair(link.Frame, link.Partner.Frame)
					.MultiplyPoint3x4(reference));
			}
			_lightFrame = Time.frameCount;
			_lightReference = reference;
			return _lightPlaces;
		}

		private static float LightReach
		{
			// LightLead extends the reach only when per-place light ranking is on.
			get { return WindowReach.Render + (WindowFlags.LightsPerPlace ? LightLead : 0f); }
		}

		/// <summary>
		/// Returns false only when the system is absent or disabled, and true in every other case,
		/// including when no ranking ran because both LOD limits are negative or the one-second
		/// timer has not run out.
		/// </summary>
		internal static bool RankLights(float dt)
		{
			PortalSystem pm = Instance;
			if (pm == null || Plugin.Enabled == null || !Plugin.Enabled.Value)
				return false;
			if (LightLod.m_lightLimit < 0 && LightLod.m_shadowLimit < 0)
				return true;

			// The timer is a static field reached by reference and adds up frame times, so ranking
			// runs at most once per second.
			ref float timer = ref s_lodTimer();
			timer += dt;
			if (timer < 1f)
				return true;
			timer = 0f;

			Camera main = Utils.GetMainCamera();
			if (main == null)
				return true;

			try
			{
				pm.RankPerPlace(main);
			}
			catch (Exception e)
			{
				// Errors are logged at most once every 30 seconds.
				if (Time.unscaledTime >= pm._rankErrorAt)
				{
					pm._rankErrorAt = Time.unscaledTime + 30f;
					Plugin.Log.LogWarning("Win.LightsPerPlace: " + e.Message);
				}
			}
			return true;
		}

		/// <summary>
		/// Ranks point lights separately for each place: the anchor and each of its mirrored
		/// positions through nearby links.
		/// </summary>
		private void RankPerPlace(Camera cam)
		{
			Player p = Player.m_localPlayer;
			// The anchor is the camera in free fly or when there is no local player, and the
			// player otherwise.
			Vector3 anchor = GameCamera.InFreeFly() || p == null ? cam.transform.position : p.transform.position;
			List<Vector3> places = LightPlaces(anchor);

			_rankedLights.Clear();
			foreach (LightLod l in s_lodLights())
			{
				if (l == null || !l.enabled)
					continue;
				Light light = s_lodLight(l);
				if (!light || light.type != LightType.Point)
					continue;
				Vector3 pos = l.transform.position;
				float best = (anchor - pos).sqrMagnitude;
				int place = 0;
				for (int k = 0; k < places.Count; k++)
				{
					float d = (places[k] - pos).sqrMagnitude;
					if (d < best)
					{
						best = d;
						// 1-based, so 0 means the anchor itself is nearest
						place = k + 1;
					}
				}
				// Distance to the nearest place minus a quarter of the light's range, written back
				// to the LOD: e.g. 20 m away with range 40 gives 10.
				float outer = Mathf.Sqrt(best) - l.m_lightDistance * 0.25f;
				s_lodOuter(l) = outer;
				_rankedLights.Add(new RankedLight { Lod = l, Place = place, Outer = outer });
			}

			// After sorting with ByPlace, each consecutive run of equal Place gets priorities 0,
			// 1, 2 in sorted order, restarting at each new place.
			_rankedLights.Sort(ByPlace.Instance);
			int rank = 0;
			int prev = -1;
			for (int i = 0; i < _rankedLights.Count; i++)
			{
				RankedLight rl = _rankedLights[i];
				if (rl.Place != prev)
				{
					prev = rl.Place;
					rank = 0;
				}
				s_lodPrio(rl.Lod) = rank++;
			}
			_rankedLights.Clear();

			// Plus one for the anchor itself.
			LabLightPlaces = places.Count + 1;
		}

		internal void LabRequestDump()
		{
			_dumpRequested = true;
		}

		internal string LabDumpDir
		{
			get { return _dumpDir; }
		}

		internal string LabFrusta
		{
			get
			{
				return string.Format("{0} (views at {1})", _renderer.Frusta.Count,
					string.Join(", ", _renderer.ViewPositions.Select(v => v.ToString("F0"))));
			}
		}

		// ----------------------------------------------------------- grass
		internal void PrepareAhead(bool again = false)
		{
			int frame = Time.frameCount;
			if (!FarFlags.GrassGateAhead || (_aheadFrame == frame && !again))
				return;
			_aheadFrame = frame;
			_aheadVersion++;
			_aheadCount = 0;
			float dt = Mathf.Max(Time.unscaledDeltaTime, 0f);
			// Per-frame turn in degrees clamped to the ahead limits, stored as its sine so
			// InsideWide can widen side planes by distance.
			_aheadSin = Mathf.Sin(Mathf.Clamp(WindowReach.TurnRate * dt, AheadMinTurn, AheadMaxTurn) * Mathf.Deg2Rad);
			_aheadMove = WindowReach.Speed * dt;

			Camera cam = _main != null ? _main : Utils.GetMainCamera();
			if (cam == null)
				return;
			List<PortalLink> live = Live();
			bool inFrustum = false;
			for (int i = 0; i < live.Count; i++)
			{
				PortalLink pl = live[i];
				PortalWindow w = pl.Window;
				// Only links that were neither rendered nor shown in this or the previous frame,
				// with both frames set and about to show, get a view built ahead.
				if (w.RenderedAtFrame >= frame - 1 || w.ShownAtFrame >= frame - 1
					|| !pl.FrameSet || !pl.Partner.FrameSet || !WindowReach.AboutToShow(pl))
					continue;
				if (!inFrustum)
				{
					// The camera frustum is computed only once a first candidate link is found.
					GeometryUtility.CalculateFrustumPlanes(cam, _aheadMain);
					inFrustum = true;
				}
				Transform tr = cam.transform;
				Vector3 pos = tr.position;
				float unused;
				Matrix4x4 m = PortalMath.View(pl.Frame, pl.Partner.Frame, pos, out unused);
				// Plane arrays and eye positions are reused by index; slots past _aheadCount are
				// stale and never read.
				while (_aheadFrusta.Count <= _aheadCount)
					_aheadFrusta.Add(new Plane[6]);
				// The point one unit ahead of the camera, carried through the view, orients every
				// moved plane inward.
				Carry(_aheadMain, m, _aheadFrusta[_aheadCount], m.MultiplyPoint3x4(pos + tr.forward));
				Vector3 eye = m.MultiplyPoint3x4(pos);
				if (_aheadViews.Count == _aheadCount)
					_aheadViews.Add(eye);
				else
					_aheadViews[_aheadCount] = eye;
				_aheadCount++;
				LabAheadViews++;
			}
		}

		/// <summary>
		/// Moves six planes through m: normals by the inverse transpose and a point on each plane
		/// by m, then flips any plane that would leave the inside point behind it, which happens
		/// when m mirrors.
		/// </summary>
		private static void Carry(Plane[] from, Matrix4x4 m, Plane[] to, Vector3 inside)
		{
			Matrix4x4 inv = m.inverse;
			for (int i = 0; i < 6; i++)
			{
				Vector3 p = from[i].normal;
				// With Unity's plane equation dot(n, x) + d = 0 and a unit normal, -n * d lies on
				// the plane.
				Vector3 at = -p * from[i].distance;
				var nn = new Vector3(
					inv.m00 * p.x + inv.m10 * p.y + inv.m20 * p.z,
					inv.m01 * p.x + inv.m11 * p.y + inv.m21 * p.z,
					inv.m02 * p.x + inv.m12 * p.y + inv.m22 * p.z);
				var np = new Plane(nn, m.MultiplyPoint3x4(at));
				to[i] = np.GetDistanceToPoint(inside) < 0f ? np.flipped : np;
			}
		}

		/// <summary>
		/// Sphere test against the planes, widened by the expected move and turn of the view;
		/// the first four planes take the turn as well.
		/// </summary>
		private bool InsideWide(Plane[] f, Vector3 eye, BoundingSphere sphere)
		{
			Vector3 c = sphere.position;
			float margin = sphere.radius + _aheadMove;
			// E.g. radius 1, move 0.5, turn sine 0.05 and 40 m from the eye give 1.5 of slack on
			// near and far but 3.5 on the four side planes.
			float edge = margin + _aheadSin * (c - eye).magnitude;
			for (int i = 0; i < f.Length; i++)
			{
				if (f[i].GetDistanceToPoint(c) < -(i < 4 ? edge : margin))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Whether the object is inside one of this camera's frusta; the nearest view that
		/// contains it is returned.
		/// </summary>
		internal bool InsideWindowView(BoundingSphere sphere, out Vector3 viewPos)
		{
			// Every renderer view that contains the sphere is a candidate, and the squared
			// distance picks the nearest.
			viewPos = default(Vector3);
			float best = float.MaxValue;
			bool wide = Ahead();
			for (int i = 0; i < _renderer.Frusta.Count; i++)
			{
				bool inside = true;
				if (wide)
				{
					inside = InsideWide(_renderer.Frusta[i], _renderer.ViewPositions[i], sphere);
				}
				else
				{
					foreach (Plane plane in _renderer.Frusta[i])
					{
						if (plane.GetDistanceToPoint(sphere.position) < -sphere.radius)
						{
							inside = false;
							break;
						}
					}
				}
				float d = inside ? (_renderer.ViewPositions[i] - sphere.position).sqrMagnitude : float.MaxValue;
				if (d < best)
				{
					best = d;
					viewPos = _renderer.ViewPositions[i];
				}
			}
			// Views built ahead are always tested with the widened check.
			for (int i = 0; i < _aheadCount; i++)
			{
				if (!InsideWide(_aheadFrusta[i], _aheadViews[i], sphere))
					continue;
				float d = (_aheadViews[i] - sphere.position).sqrMagnitude;
				if (d < best)
				{
					best = d;
					viewPos = _aheadViews[i];
				}
			}
			// False when no view contains the sphere, with viewPos left at zero.
			return best < float.MaxValue;
		}

		/// <summary>
		/// Turning the gate off clears the ahead views once and bumps the version so the grid is
		/// rebuilt; turning it on makes sure this frame's ahead views exist.
		/// </summary>
		private bool Ahead()
		{
			if (!FarFlags.GrassGateAhead)
			{
				if (_aheadCount > 0 || _aheadFrame >= 0)
				{
					_aheadCount = 0;
					_aheadFrame = -1;
					_aheadVersion++;
				}
				return false;
			}
			if (_aheadFrame != Time.frameCount)
				PrepareAhead();
			return true;
		}

		/// <summary>
		/// Like InsideWindowView, but only views within <paramref name="lodMax"/> of
		/// <paramref name="here"/> are considered, found through the view cell index.
		/// </summary>
		internal bool InsideWindowViewNear(BoundingSphere sphere, Vector3 here, float lodMax, bool xz,
			out Vector3 viewPos)
		{
			viewPos = default(Vector3);
			// Stored in a field so NearestView uses the same plane test for every view in this
			// query.
			_viewsWide = Ahead();
			int cams = _renderer.Frusta.Count + _aheadCount;
			if (cams == 0 || lodMax <= 0f)
				return false;

			IndexViews();
			float best = float.MaxValue;
			int cx0 = Mathf.FloorToInt((here.x - lodMax) / ViewCell);
			int cx1 = Mathf.FloorToInt((here.x + lodMax) / ViewCell);
			int cz0 = Mathf.FloorToInt((here.z - lodMax) / ViewCell);
			int cz1 = Mathf.FloorToInt((here.z + lodMax) / ViewCell);
			// Cast to long before multiplying so a huge lodMax cannot overflow int; above 16
			// cells, such as a 5 by 5 block, all views are scanned directly instead of looked up
			// by cell.
			long span = (long)(cx1 - cx0 + 1) * (cz1 - cz0 + 1);
			if (span > 16)
			{
				for (int i = 0; i < cams; i++)
					NearestView(i, sphere, here, lodMax * lodMax, xz, ref best, ref viewPos);
				return best < float.MaxValue;
			}
			for (int x = cx0; x <= cx1; x++)
			for (int z = cz0; z <= cz1; z++)
				if (_viewCells.TryGetValue(ViewCellKey(x, z), out int i))
					for (; i >= 0; i = _viewNext[i])
						NearestView(i, sphere, here, lodMax * lodMax, xz, ref best, ref viewPos);
			return best < float.MaxValue;
		}

		/// <summary>
		/// Indices below the renderer's view count refer to its frusta, and the rest to ahead
		/// views; the distance check is planar when xz is set, and a view exactly at the reach is
		/// left out.
		/// </summary>
		private void NearestView(int i, BoundingSphere sphere, Vector3 here, float reachSq,
			bool xz, ref float best, ref Vector3 viewPos)
		{
			int rv = _renderer.ViewPositions.Count;
			Vector3 view = i < rv ? _renderer.ViewPositions[i] : _aheadViews[i - rv];
			float dx = view.x - here.x, dz = view.z - here.z;
			if ((xz ? dx * dx + dz * dz : (view - here).sqrMagnitude) >= reachSq)
				return;
			Plane[] f = i < rv ? _renderer.Frusta[i] : _aheadFrusta[i - rv];
			if (_viewsWide)
			{
				if (!InsideWide(f, view, sphere))
					return;
			}
			else
			{
				for (int k = 0; k < f.Length; k++)
					if (f[k].GetDistanceToPoint(sphere.position) < -sphere.radius)
						return;
			}
			float d = (view - sphere.position).sqrMagnitude;
			if (d < best)
			{
				best = d;
				viewPos = view;
			}
		}

		/// <summary>
		/// Files every view, the renderer's frusta and then the ahead views, into a grid of ViewCell cells by its
		/// position, chained through _viewNext; done again only when the views changed.
		/// </summary>
		private void IndexViews()
		{
			int rv = _renderer.ViewPositions.Count;
			int count = rv + _aheadCount;
			Vector3 first = count == 0 ? default(Vector3) : rv > 0 ? _renderer.ViewPositions[0] : _aheadViews[0];
			Vector3 last = count == 0 ? default(Vector3) : count <= rv ? _renderer.ViewPositions[count - 1] : _aheadViews[count - 1 - rv];
			// The grid is reused when the frame, renderer view count, ahead version and first and
			// last positions all match.
			if (_viewsFrame == Time.frameCount && _viewsCount == rv && _viewsAhead == _aheadVersion
				&& first == _viewsFirst && last == _viewsLast)
				return;
			_viewsFrame = Time.frameCount;
			_viewsCount = rv;
			_viewsAhead = _aheadVersion;
			_viewsFirst = first;
			_viewsLast = last;
			_viewCells.Clear();
			if (_viewNext.Length < count)
				_viewNext = new int[Mathf.NextPowerOfTwo(count)];
			for (int i = 0; i < count; i++)
			{
				Vector3 v = i < rv ? _renderer.ViewPositions[i] : _aheadViews[i - rv];
				long key = ViewCellKey(Mathf.FloorToInt(v.x / ViewCell), Mathf.FloorToInt(v.z / ViewCell));
				// The new index becomes the cell's head and links to the previous head, so a walk
				// visits views in descending index order.
				_viewNext[i] = _viewCells.TryGetValue(key, out int head) ? head : -1;
				_viewCells[key] = i;
			}
		}

		private static long ViewCellKey(int x, int z)
		{
			// x fills the high 32 bits and z the low; casting z to uint stops a negative z from
			// sign-extending over x, so (0, -1) gives 0x00000000FFFFFFFF.
			return (long)x << 32 | (uint)z;
		}
	}
}
