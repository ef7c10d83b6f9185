// Stand-in for Valheim's Player, the Play area's part: the players in the world, what the local player looks at
// (each frame the nearest thing, not a trigger's volume, that his view ray meets within reach), where the piece he is
// about to build would go (its ghost follows his view ray, turned in steps of 22.5 degrees), his carrying, crouching
// and messages, and teleporting: a teleporting player is held at the target until the zones around it are loaded
// (nothing here sends him, so he never is).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly IComparer<RaycastHit> s_byDistance = Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));

    public float m_maxPlaceDistance = 5f;
    public float m_maxInteractDistance = 5f;
    public float m_maxCarryWeight = 300f;
    public float m_autoPickupRange = 2f;
    /// <summary>Auto pickup on or off (the game's toggle key, for every player).</summary>
    public static bool m_enableAutoPickup = true;

    private int m_interactMask;
    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private int m_autoPickupMask;
    private readonly RaycastHit[] m_hoverHits = new RaycastHit[32];
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private GameObject m_placementGhost;
    private int m_placeRotation;
    private bool m_crouchToggled;
    private float m_lookPitch;
    private Vector3 m_queuedDodgeDir;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item", "character", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
        m_autoPickupMask = LayerMask.GetMask("item");
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateTeleport();
        FindHoverObject(out m_hovering, out m_hoveringCreature);
        UpdatePlacementGhost();
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    private void UpdateTeleport()
    {
        if (!m_teleporting) return;
        if (transform.position != m_teleportTargetPos) transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (ZoneSystem.instance == null || ZoneSystem.instance.IsActiveAreaLoaded()) m_teleporting = false;
    }

    /// <summary>Whether any player stands within range of the point.</summary>
    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    /// <summary>Whether any player within range of the point makes at least that much noise.</summary>
    public static bool IsPlayerInRange(Vector3 point, float range, float minNoise)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range && p.GetNoiseRange() >= minNoise) return true;
        return false;
    }

    public override bool IsPlayer() { return true; }

    public override bool IsCrouching() { return m_crouchToggled; }

    /// <summary>The arrival intro (the stand-in plays none).</summary>
    public bool InIntro() { return false; }

    public float GetMaxCarryWeight() { return m_maxCarryWeight; }

    /// <summary>Whether he may go through a portal with what he carries.</summary>
    public bool IsTeleportable(bool allowAllItems) { return allowAllItems || m_inventory.IsTeleportable(); }

    public GameObject GetHoverObject() { return m_hovering; }

    /// <summary>A message on the local player's screen.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount);
    }

    /// <summary>Turns his view by the mouse's movement in degrees (x about the up axis, y up and down).</summary>
    public void SetMouseLook(Vector2 mouseLook)
    {
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        m_eye.localRotation = Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    /// <summary>The piece he is about to build (its ghost follows his view), or none.</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(piece.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = piece.gameObject.name;
    }

    // the view ray: from the game camera when there is one, else from the eyes
    private Ray ViewRay()
    {
        Transform from = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        return new Ray(from.position, from.forward);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Ray ray = ViewRay();
        int count = Physics.RaycastNonAlloc(ray.origin, ray.direction, m_hoverHits, 50f, m_interactMask);
        Array.Sort(m_hoverHits, 0, count, s_byDistance);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = m_hoverHits[i];
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.GetComponentInParent<Player>() == this) continue;
            if (Vector3.Distance(m_eye.position, hit.point) >= m_maxInteractDistance) return;
            hover = hit.collider.gameObject;
            hoverCreature = hit.collider.GetComponentInParent<Character>();
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost()
    {
        if (m_placementGhost == null) return;
        bool water = m_placementGhost.GetComponent<Piece>() is Piece piece && piece.m_waterPiece;
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece onPiece, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.transform.SetPositionAndRotation(point, rotation);
    }

    /// <summary>What the view ray meets within his building reach: the point and its normal, the piece, the
    /// terrain or the water surface that was hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        Ray ray = ViewRay();
        float reach = m_maxPlaceDistance;
        if (m_placementGhost != null && m_placementGhost.TryGetComponent(out Piece ghost)) reach += ghost.m_extraPlacementDistance;
        if (!Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, 50f, water ? m_placeWaterRayMask : m_placeRayMask, QueryTriggerInteraction.Ignore)
            || hit.collider.attachedRigidbody != null || Vector3.Distance(m_eye.position, hit.point) >= reach)
            return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water")) waterSurface = hit.collider;
        return true;
    }
}
