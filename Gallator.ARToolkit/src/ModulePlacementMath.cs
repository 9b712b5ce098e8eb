/*
 * Holds the texts shown during placement and the pose math ModulePlacement uses. Rotations are
 * reduced to yaw so placed objects stay upright. Holder offsets are kept in the holder's local
 * frame so Follow can rebuild the world pose after the holder moves.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    public static class PlacementText
    {
        public const string Cancel = "Cancel";
        public const string TapTheFloor = "Tap the floor.";

        public static string TapToPlace(string name)
        {
            return "Tap the floor to place " + name + ".";
        }

        public static string MovedHere(string name)
        {
            return name + " moved to where you stand.";
        }

        /// <summary>
        /// App-start placements get "Name: Move Here", and every other mode gets "Move Name".
        /// </summary>
        public static string MoveButton(string name, PlacementMode mode)
        {
            if(mode != PlacementMode.AtAppStart)
            {
                return "Move " + name;
            }
            return name + ": Move Here";
        }
    }

    public static class ModulePlacementMath
    {
        private const float Epsilon = 1e-6f;

        /// <summary>
        /// Flattens the forward vector. When looking straight up or down, it uses the up vector
        /// instead. Example: forward (0,-1,0) flattens to zero, and an up of (0,0,1) then gives a
        /// heading toward +Z.
        /// </summary>
        public static Quaternion YawOnly(Quaternion rotation)
        {
            var forward = rotation * Vector3.forward;
            forward.y = 0f;
            if(forward.sqrMagnitude < Epsilon)
            {
                var up = rotation * Vector3.up;
                forward = new Vector3(up.x, 0f, up.z);
            }
            if(forward.sqrMagnitude < Epsilon)
            {
                return Quaternion.identity;
            }
            return Quaternion.LookRotation(forward.normalized, Vector3.up);
        }

        public static Pose AtAppStart(
            Vector3 cameraPosition, Quaternion cameraRotation, float floorY, Pose startLocal)
        {
            // Turns the start point's heading onto the camera's heading; the start point's own yaw
            // is taken out first.
            var rotation = YawOnly(cameraRotation) * Quaternion.Inverse(YawOnly(startLocal.rotation));
            var startOffset = new Vector3(startLocal.position.x, 0f, startLocal.position.z);
            var target = new Vector3(cameraPosition.x, floorY, cameraPosition.z);
            // Subtracting the rotated horizontal offset puts the start point, not the object's
            // origin, under the camera at floorY, and the start point's height is ignored.
            // Example: offset (0,0,2), no rotation, camera (1,1.5,1) and floor 0 give the object
            // (1,0,-1).
            return new Pose(target - rotation * startOffset, rotation);
        }

        public static Pose TapToPlace(Vector3 floorPoint, Vector3 cameraPosition, bool faceUser)
        {
            var rotation = faceUser ? ManipulationMath.YawTowards(floorPoint, cameraPosition) : Quaternion.identity;
            return new Pose(floorPoint, rotation);
        }

        public static Pose LocalOffset(Pose holder, Pose world)
        {
            // The inverse of Follow: Follow(h, LocalOffset(h, w)) gives w back.
            var inverse = Quaternion.Inverse(holder.rotation);
            return new Pose(inverse * (world.position - holder.position), inverse * world.rotation);
        }

        public static Pose Follow(Pose holder, Pose offset)
        {
            return new Pose(
                holder.position + holder.rotation * offset.position,
                holder.rotation * offset.rotation);
        }

        public static Pose WithHeight(Pose pose, float y)
        {
            return new Pose(new Vector3(pose.position.x, y, pose.position.z), pose.rotation);
        }

        public static Pose Relative(Transform root, Transform child)
        {
            // Missing or identical transforms give the identity pose.
            if(root == null || child == null || child == root)
            {
                return new Pose(Vector3.zero, Quaternion.identity);
            }
            return LocalOffset(new Pose(root.position, root.rotation), new Pose(child.position, child.rotation));
        }
    }
}
