// Stand-in for the Unity engine: render pipeline settings, post-processing volumes and the UI event
// system types. All are data holders; nothing renders headless.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
        public bool isGlobal { get; set; }
        public float priority { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// Here the overrides argument is ignored and a second component of the same type is simply
        /// added again, whereas Unity's VolumeProfile.Add sets every parameter's override state
        /// from overrides and throws if the profile already holds that type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public abstract class VolumeParameter
    {
        internal bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        /// <summary>
        /// The value is an internal field here, so it can be read only inside this assembly, while
        /// Unity exposes it as a public property.
        /// </summary>
        internal T value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float> { }
    public class MinFloatParameter : FloatParameter { }
    /// <summary>
    /// No range is stored, so values are never clamped here, whereas Unity's ClampedFloatParameter
    /// takes a minimum and maximum in its constructor and clamps every value set to them.
    /// </summary>
    public class ClampedFloatParameter : FloatParameter { }
    public class ColorParameter : VolumeParameter<Color> { }
    public class Vector4Parameter : VolumeParameter<Vector4> { }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; internal set; }
    }

    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox }
    public enum RenderQueue { AlphaTest = 2450, Transparent = 3000 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off }
    public enum ReflectionProbeMode { Realtime = 1 }
    public enum ReflectionProbeRefreshMode { ViaScripting = 2 }
    public enum ReflectionProbeTimeSlicingMode { IndividualFaces = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter();
        public MinFloatParameter intensity = new MinFloatParameter();
        public ClampedFloatParameter scatter = new ClampedFloatParameter();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter();
        public ClampedFloatParameter contrast = new ClampedFloatParameter();
        public ClampedFloatParameter saturation = new ClampedFloatParameter();
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter();
        public ClampedFloatParameter aperture = new ClampedFloatParameter();
        public ClampedFloatParameter focalLength = new ClampedFloatParameter();
        public MinFloatParameter focusDistance = new MinFloatParameter();
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter();
        public Vector4Parameter gamma = new Vector4Parameter();
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter highlights = new ColorParameter();
        public ColorParameter shadows = new ColorParameter();
        public ClampedFloatParameter balance = new ClampedFloatParameter();
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter();
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter();
        public ClampedFloatParameter smoothness = new ClampedFloatParameter();
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter();
        public ClampedFloatParameter tint = new ClampedFloatParameter();
    }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode> { }
    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode> { }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float shadowDistance { get; set; }
        public int mainLightShadowmapResolution { get; set; }
        public int msaaSampleCount { get; set; }
        public int shadowCascadeCount { get; set; }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        private TemporalAASettings _taa;

        public AntialiasingMode antialiasing { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; }
        public bool stopNaN { get; set; }
        public ref TemporalAASettings taaSettings => ref _taa;
    }

    public static class CameraExtensions
    {
        /// The camera's URP data component, added on first request.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c)
        {
            var data = c.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : c.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public struct TemporalAASettings
    {
        public TemporalAAQuality quality;
        public float contrastAdaptiveSharpening;
    }

    public enum AntialiasingMode { None, TemporalAntiAliasing = 3 }
    public enum DepthOfFieldMode { Off, Bokeh = 2 }
    public enum TemporalAAQuality { High = 3 }
    public enum TonemappingMode { None, ACES = 2 }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// Only makes the namespace exist: the game imports it but uses none of its types.
    public static class UnityUiStandIn { }
}
