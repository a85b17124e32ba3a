/*
 * On the host, keeps the door kinematic and indestructible and snaps it back to its start pose
 * every frame. For a local player grabbing it inside the shelter, it shows an exit prompt and, on
 * Interact, asks the shelter to let them out.
 */
using Photon.Pun;
using UnityEngine;

namespace ShelterFromThe27thOfMarch;

internal class ExitDoor : MonoBehaviour {
  PhysGrabObject grab;
  Vector3 anchor;
  Quaternion anchorRot;

  void Start() {
    grab = GetComponent<PhysGrabObject>();
    anchor = transform.position;
    anchorRot = transform.rotation;
  }

  void Update() {
    if (SemiFunc.IsMasterClientOrSingleplayer() && grab) {
      grab.OverrideKinematic(0.2f);
      grab.OverrideIndestructible(0.2f);
      if (grab.rb && !grab.rb.isKinematic) {
        grab.rb.linearVelocity = Vector3.zero;
        grab.rb.angularVelocity = Vector3.zero;
        grab.rb.isKinematic = true;
      }
      // Snaps back once it drifts more than 1 cm (squared 1e-4) or 0.1 degrees.
      if ((transform.position - anchor).sqrMagnitude > 1e-4f || Quaternion.Angle(transform.rotation, anchorRot) > 0.1f) {
        transform.SetPositionAndRotation(anchor, anchorRot);
      }
    }
    var me = PlayerAvatar.instance;
    if (!grab || !grab.grabbedLocal || !me || !me.photonView || me.isDisabled || !Shelter.LocalInside) return;
    if (ItemInfoUI.instance && Tell.ShowingNow == null) {
      ItemInfoUI.instance.ItemInfoText(null, Shelter.Prompt("Exit"), false);
    }
    if (SemiFunc.InputDown(InputKey.Interact) && Shelter.current) {
      Shelter.current.AskExit(me.photonView.ViewID);
    }
  }
}
