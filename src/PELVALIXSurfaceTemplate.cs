/*
 * Holds serializable settings for one surface kind: physics values, wheel sound and visual effect
 * data, and smoke, mesh smoothing and track flags, collected in a ScriptableObject asset. There is
 * no logic here; other code reads these fields.
 */
using System;
using PelvaLix;
using UnityEngine;

[Serializable]
public class PELVALIXWheelsVisualEffects
{
    public Color32 skidmarkColor;

    public PELVALIXWheelsParticlesData particleData;

    public PELVALIXWheelsBurnoutData burnoutData;

    public PELVALIXWheelTiresSparkData wheelTiresSparkData;
}

[Serializable]
public class PELVALIXWheelsSoundEffects
{
    public AudioClip rollSound;

    public AudioClip skidSound;

    /// <summary>
    /// Each sound is stored both as an AudioClip and as an event name string; both are kept side by
    /// side.
    /// </summary>
    public string rollSoundEvent;

    public string skidSoundEvent;

    public AudioClip skidSoundWearout;
}

[Serializable]
public class PELVALIXPhysicMaterialProperties
{
    public SurfaceType surfaceType;

    public float friction;

    public float rollFriction;

    public float bumpMin;

    public float bumpMax;

    public float bumpScale;

    public float bump2Min;

    public float bump2Max;

    public float bump2Scale;
}

/// <summary>
/// Pairs a Unity PhysicMaterial with the custom property group, so one asset describes a surface
/// for both physics and effects.
/// </summary>
public class PELVALIXSurfaceTemplate : ScriptableObject
{
    public PhysicMaterial unityPhysicMaterial;

    public PELVALIXPhysicMaterialProperties pelvalixPhysicMaterial;

    public PELVALIXWheelsSoundEffects wheelSfxData;

    public PELVALIXWheelsVisualEffects wheelVfxData;

    public bool emitSmoke;

    public bool emitGpuSmoke;

    public bool allowMeshSmooth;

    public bool isTrack;
}
