// Stand-in for the game's part classes: each a BasePart of its own kind with the values the mod
// reads and writes (forces, stickiness, spring and magnet values). Members the mod added to them
// (Rocket.ApplyPowerOverride, OffRoadWheel.ApplyScale) are here too.
using System;
using UnityEngine;

public class Frame : BasePart { }

/// <summary>A part that floats: its prefab carries PartLevitation.</summary>
public class Balloon : BasePart
{
    public override bool CanBeEnclosed() => true;
}

public class BoxFrame : Frame { }

public class MotorWheel : BasePart
{
    public float m_force = 10f;
}

public class OffRoadWheel : BasePart
{
    public float m_force = 12f;
    [NonSerialized] private Vector3 m_baseScale = Vector3.zero;

    /// <summary>Scales the wheel (its body and collider) by the wheel size.</summary>
    public void ApplyScale(float scale)
    {
        if (m_baseScale == Vector3.zero) m_baseScale = transform.localScale;
        transform.localScale = m_baseScale * scale;
    }
}

public class StickyWheel : BasePart
{
    public float m_force = 10f;
    public float m_stickiness = 1f;
}

public class Rocket : BasePart
{
    public float m_force = 20f;
    [NonSerialized] private float m_baseForce = -1f;

    /// <summary>Thrust follows the part's power override.</summary>
    public void ApplyPowerOverride()
    {
        if (m_baseForce < 0f) m_baseForce = m_force;
        m_force = m_baseForce * PartPhysicsOverride.GetPowerScale(this);
    }
}

public class Umbrella : BasePart
{
    public float m_forceMultiplier = 1f;
    public float m_lateralForceMultiplier = 1f;
    public float m_steeringMultiplier = 1f;
}

public class PoweredUmbrella : Umbrella { }

public class Spring : BasePart
{
    public float m_stiffness = 100f;
    public float m_damping = 5f;
}

public class Fan : BasePart { }

public class FanPropeller : Fan
{
    public float m_force = 15f;
}

public class SuperMagnet : BasePart
{
    public float m_radius = 3f;
    public float m_speedMin = 1f;
    public float m_speedMax = 10f;
}
