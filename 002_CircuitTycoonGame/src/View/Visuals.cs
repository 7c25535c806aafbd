using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace CircuitTycoon.Game.View
{
  // Shared visual treatment: ACES colour, bloom from the emissive materials on machines, floor and
  // markings, graded lighting — and a probe so metal surfaces read as reflective rather than painted.
  public sealed class Visuals : MonoBehaviour
  {
    // Realtime probe, refreshed on a clock.
    const float ProbeRefresh = 10f;
    ReflectionProbe _probe;
    /// <summary>
    /// Starts at one second so the first capture happens shortly after the scene is built, not
    /// after a full refresh period.
    /// </summary>
    float _probeTimer = 1f;

    public static Visuals Create(Camera cam)
    {
      var volume = new GameObject("Visuals").AddComponent<Visuals>();
      SetUpCamera(cam);
      volume.BuildVolume();
      volume.BuildProbe();
      return volume;
    }

    static void SetUpCamera(Camera cam)
    {
      if (cam == null) return;
      cam.allowHDR = true;
      var data = cam.GetUniversalAdditionalCameraData();
      data.renderPostProcessing = true;
      data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
      // TAA settings take effect only with antialiasing set to temporal, as on the line above.
      data.taaSettings.quality = TemporalAAQuality.High;
      // Sharpens back some of the detail TAA softens.
      data.taaSettings.contrastAdaptiveSharpening = 0.3f;
      data.renderShadows = true;
      // A NaN pixel would otherwise be carried through the temporal history and bloom.
      data.stopNaN = true;             // pairs with temporal AA
    }

    void BuildVolume()
    {
      var profile = ScriptableObject.CreateInstance<VolumeProfile>();
      profile.name = "GameLook";
      profile.Add<Tonemapping>().mode.Override(TonemappingMode.ACES);
      var bloom = profile.Add<Bloom>();
      bloom.threshold.Override(1.05f);
      bloom.intensity.Override(0.35f);
      bloom.scatter.Override(0.65f);
      var color = profile.Add<ColorAdjustments>();
      color.postExposure.Override(0.4f);
      color.contrast.Override(6f);
      color.saturation.Override(6f);             // machines are nearly monochrome — give them pop
      profile.Add<WhiteBalance>().temperature.Override(4f);   // warm the harsh cold light up a touch
      var vignette = profile.Add<Vignette>();
      vignette.intensity.Override(0.18f);
      vignette.smoothness.Override(0.45f);

      var volume = gameObject.AddComponent<Volume>();
      volume.isGlobal = true;
      // The refresh period is reused as the priority, so this global volume wins over any global
      // volume below 10.
      volume.priority = ProbeRefresh;
      volume.sharedProfile = profile;
    }

    void BuildProbe()
    {
      var holder = new GameObject("Reflections");
      holder.transform.SetParent(transform, false);
      // Roughly mid-map, above the machines. HDR cubemap, rendered again each refresh.
      holder.transform.position = new Vector3(16f, 3f, 0f);
      _probe = holder.AddComponent<ReflectionProbe>();
      _probe.mode = ReflectionProbeMode.Realtime;
      _probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
      // Spreads each render across frames one face at a time, so a refresh does not spike a single
      // frame.
      _probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
      _probe.size = new Vector3(260f, 80f, 260f);   // the whole map
      _probe.resolution = 256;
      _probe.hdr = true;
      _probe.shadowDistance = 60f;
      _probe.farClipPlane = 300f;
      _probe.importance = 1;
    }

    void Update()
    {
      if (_probe == null) return;
      // Unscaled time keeps reflections refreshing while the game is paused.
      _probeTimer -= Time.unscaledDeltaTime;
      if (_probeTimer > 0f) return;
      _probeTimer = ProbeRefresh;
      _probe.RenderProbe();
      // Updates ambient lighting from the environment after the probe render is issued.
      DynamicGI.UpdateEnvironment();
    }
  }
}
