// Stand-in for the game's BasePart: a part of a contraption, placed on the build grid, with the
// virtuals the game calls as a level runs. Members the mod added to it (LayerIndex,
// GenerationIndex, RefreshPhysicsLayer) are here too.
using System.Collections.Generic;
using Innovation;
using UnityEngine;

public class BasePart : WPFMonoBehaviour, IBasePart
{
    public enum PartType
    {
        Unknown, WoodenFrame, MetalFrame, BoxFrame, Egg, MotorWheel, OffRoadWheel, StickyWheel, Rocket,
        Umbrella, PoweredUmbrella, Spring, Fan, FanPropeller, SuperMagnet, Balloon, Marker,
    }

    /// <summary>Where a part's effect points.</summary>
    public enum Direction { Right, Up, Left, Down }

    public enum PartTier { Common, Rare, Epic }

    public enum GridRotation { Deg_0, Deg_90, Deg_180, Deg_270, UpRight, UpLeft, DownLeft, DownRight }

    public enum JointConnectionType { None, Normal }

    public enum JointConnectionDirection { Any, None, Left, Right, Up, Down, LeftAndRight, UpAndDown }

    public enum JointConnectionStrength { Weak, Normal, High, Extreme, HighlyExtreme }

    public PartType m_partType;
    public PartTier m_partTier;
    public int customPartIndex;
    public bool craftable = true;
    public bool lootCrateReward = true;
    public GameObject m_constructionIconSprite;
    public float m_mass = 1f;
    public float m_ZOffset;
    public JointConnectionType m_jointConnectionType = JointConnectionType.Normal;
    public JointConnectionDirection m_jointConnectionDirection = JointConnectionDirection.Any;
    public JointConnectionStrength m_jointConnectionStrength = JointConnectionStrength.Normal;
    /// <summary>Footprint on the grid relative to the part's cell.</summary>
    public int m_gridXmin, m_gridXmax, m_gridYmin, m_gridYmax;
    public int m_coordX, m_coordY;
    public GridRotation m_gridRotation;
    public bool m_flipped;
    public Contraption contraption;
    public BasePart enclosedInto;
    public BasePart enclosedPart;
    [SerializeField] protected bool m_enabled;
    [SerializeField] private int m_layerIndex = 1;
    [SerializeField] private int m_generationIndex;

    public PartType Type => m_partType;
    public PartTier Tier => m_partTier;
    public int CoordX => m_coordX;
    public int CoordY => m_coordY;
    public GridRotation Rotation => m_gridRotation;
    /// <summary>Index of the part in its contraption.</summary>
    public int Index => contraption != null ? contraption.Parts.IndexOf(this) : -1;
    /// <summary>Build layer of the part (multi-layer building), counted from 1.</summary>
    public int LayerIndex { get => m_layerIndex; set => m_layerIndex = value; }
    /// <summary>Slot of the part map it takes in its cell: 0, or 1 for a part enclosed in another.</summary>
    public int GenerationIndex { get => m_generationIndex; set => m_generationIndex = value; }
    /// <summary>The joint-connected group the part belongs to while running.</summary>
    public int ConnectedComponent { get; set; }
    public float EnginePower { get; set; }
    public float PowerConsumption { get; set; }

    public virtual void Awake() { }

    public virtual bool CanBeEnclosed() => false;
    public virtual bool CanBeEnabled() => false;
    public virtual bool HasOnOffToggle() => false;
    public virtual bool IsEngine() => false;
    public virtual bool IsPowered() => false;
    public virtual bool IsEnabled() => m_enabled;
    public virtual void SetEnabled(bool enabled) => m_enabled = enabled;

    /// <summary>Running parts have a body of the part's mass.</summary>
    public virtual void EnsureRigidbody()
    {
        Rigidbody rb = rigidbody;
        if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
        rb.mass = m_mass;
    }

    public virtual void Initialize() { }
    public virtual void PostInitialize() { }
    public virtual void OnChangeConnections() { }
    public virtual void OnPartPlaced() { }

    /// <summary>A tap on the part while the level runs.</summary>
    public void ProcessTouch() => OnTouch();
    protected virtual void OnTouch() { }

    /// <summary>The direction the part's effect points, from its rotation.</summary>
    public Direction EffectDirection()
    {
        switch (m_gridRotation)
        {
            case GridRotation.Deg_90: return Direction.Up;
            case GridRotation.Deg_180: return Direction.Left;
            case GridRotation.Deg_270: return Direction.Down;
            default: return Direction.Right;
        }
    }

    public List<Rigidbody> GetRigidbodies() => new List<Rigidbody>(GetComponentsInChildren<Rigidbody>());

    public void SetRotation(GridRotation rotation)
    {
        m_gridRotation = rotation;
        transform.localRotation = Quaternion.Euler(0f, 0f, RotationAngle(rotation));
        // The mod keeps its own extra turn on top of the game's orientation.
        PartPhysicsOverride.NotifyGameRotation(this);
    }

    public void SetFlipped(bool flipped)
    {
        m_flipped = flipped;
        Vector3 s = transform.localScale;
        transform.localScale = new Vector3(flipped ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
    }

    public static float RotationAngle(GridRotation rotation)
    {
        switch (rotation)
        {
            case GridRotation.Deg_90: return 90f;
            case GridRotation.Deg_180: return 180f;
            case GridRotation.Deg_270: return 270f;
            case GridRotation.UpLeft: return 45f;
            case GridRotation.DownLeft: return 135f;
            case GridRotation.DownRight: return 225f;
            case GridRotation.UpRight: return 315f;
            default: return 0f;
        }
    }

    /// <summary>Physics layer of the part and its children follows its build layer.</summary>
    public void RefreshPhysicsLayer()
    {
        int layer = Contraption.PartPhysicsLayer + m_layerIndex - 1;
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
    }
}
