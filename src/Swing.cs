using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShelterFromThe27thOfMarch;

/// <summary>A furniture door in the shelter that the player swings by hand about its hinge, between closed (0) and fully open.</summary>
internal class Swing : MonoBehaviour
{
    /// <summary>Every Swing made, in making order; its index goes over the network, so none is ever removed.</summary>
    internal static readonly List<Swing> All = new();

    internal Collider[] Parts;

    private Vector3 anchor, axis, closedAt, grip;
    private Quaternion closedRot;
    private float open, angle, target;

    /// <summary>The hinge is the line through the world point anchor along the world direction axis; angle is how far it opens, a negative one the other way.</summary>
    internal static void Make(Transform pivot, Vector3 anchor, Vector3 axis, float angle)
    {
        var s = pivot.gameObject.AddComponent<Swing>();
        s.anchor = anchor;
        s.axis = axis.normalized;
        s.open = angle;
        s.closedAt = pivot.position;
        s.closedRot = pivot.rotation;
        s.Parts = pivot.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        All.Add(s);
    }

    internal void Grip(Vector3 point) => grip = transform.InverseTransformPoint(point);

    /// <summary>Turns the door so the gripped point goes toward target, about the hinge; returns the new angle.</summary>
    internal float Pull(Vector3 target)
    {
        Vector3 Flat(Vector3 p) => (p - anchor) - axis * Vector3.Dot(p - anchor, axis);
        Set(angle + Vector3.SignedAngle(Flat(transform.TransformPoint(grip)), Flat(target), axis), true);
        return angle;
    }

    /// <summary>At once where instant (the local drag), else eased there over the next frames (angles from the network).</summary>
    internal void Set(float to, bool instant)
    {
        target = Mathf.Clamp(to, Mathf.Min(0f, open), Mathf.Max(0f, open));
        if (instant) Turn(target);
    }

    private void Update()
    {
        if (angle != target) Turn(Mathf.Abs(target - angle) < 0.1f ? target : Mathf.Lerp(angle, target, Time.deltaTime * 15f));
    }

    private void Turn(float to)
    {
        angle = to;
        var r = Quaternion.AngleAxis(angle, axis);
        transform.SetPositionAndRotation(anchor + r * (closedAt - anchor), r * closedRot);
    }
}
