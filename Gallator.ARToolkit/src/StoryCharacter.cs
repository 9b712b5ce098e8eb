/*
 * Moves one character each frame toward an optional destination and an optional facing target. It
 * uses a NavMeshAgent once UseNavMesh has added one, and otherwise takes straight steps on the
 * horizontal plane. WalkTo, TurnTowards and Stop only set the nullable destination and lookAt
 * fields and steer the agent. Update does the per-frame work and clears each field when its goal
 * is reached, which is what HasArrived and IsTurning report. The resulting speed drives the
 * Animator's Speed float and the Body child's bob. Animator parameters are written only when the
 * controller declares them with the matching type.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One actor of a <see cref="StoryStage"/>: walks to a <see cref="StoryPoint"/> (on a baked NavMesh when the set has one, else straight over), turns to the user,
    /// talks (voice) and plays animations. Robot and human alike.
    /// Drives an Animator that uses the <c>Speed</c> (meters per second) float, the <c>Talk</c> bool and any trigger name; a child named Body bobs up and down while walking.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Story Character")]
    public sealed class StoryCharacter : MonoBehaviour
    {
        /// <summary>
        /// Horizontal distance in meters at which a walk counts as finished; with an agent it is
        /// the lower bound of the arrive threshold.
        /// </summary>
        private const float ArriveDistance = 0.15f;
        /// <summary>
        /// Shared by the face-a-point turn and the straight-line walk; a 90 degree turn takes 0.375
        /// s.
        /// </summary>
        private const float TurnDegreesPerSecond = 240f;

        [SerializeField]
        private string displayName = "Character";
        [SerializeField]
        [Min(0.2f)]
        private float walkSpeed = 1.1f;
        [SerializeField]
        [Tooltip("Optional. Found on the character when empty.")]
        private Animator animator;

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int TalkId = Animator.StringToHash("Talk");

        private NavMeshAgent agent;
        private AudioSource voice;
        /// <summary>
        /// Null means no walk is in progress; IsWalking and HasArrived read only this field.
        /// </summary>
        private Vector3? destination;
        /// <summary>
        /// Null means no pending turn; WalkTo and Stop clear it so a walk and a turn do not compete
        /// for rotation.
        /// </summary>
        private Vector3? lookAt;
        /// <summary>
        /// Phase in radians of the bob sine; it resets to 0 whenever the character stands still.
        /// </summary>
        private float bob;
        private Transform body;
        /// <summary>
        /// Rest pose of Body captured in Awake, which the bob offsets from.
        /// </summary>
        private Vector3 bodyRest;

        /// <summary>
        /// Falls back to the GameObject's name when the field is null, empty or whitespace.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) ? name : displayName.Trim();
        public float WalkSpeed => walkSpeed;
        public bool IsWalking => destination.HasValue;
        public bool HasArrived => !destination.HasValue;
        public bool IsTurning => lookAt.HasValue;

        /// <summary>Sets the name and walking speed from code.</summary>
        internal void Configure(string characterName, float speed)
        {
            displayName = characterName;
            // Clamps to the same 0.2 minimum as the inspector's Min attribute.
            walkSpeed = Mathf.Max(0.2f, speed);
        }

        private void Awake()
        {
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }
            // Find looks only at direct children by name; without a Body child, Bob does nothing.
            Transform bodyChild = transform.Find("Body");
            if (bodyChild != null)
            {
                body = bodyChild;
                bodyRest = bodyChild.localPosition;
            }
        }

        /// <summary>Puts the character on the set's walkable area and makes it walk over the baked NavMesh.</summary>
        public void UseNavMesh()
        {
            // Looks for the nearest walkable point within 2 m of where the character stands.
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                return; // no walkable piece of floor near the character: it keeps walking straight
            }
            transform.position = hit.position;
            if (agent == null)
            {
                agent = gameObject.AddComponent<NavMeshAgent>();
            }
            agent.enabled = true;
            // Warp moves the agent onto the sampled point without pathing there.
            agent.Warp(hit.position);
            agent.speed = walkSpeed;
            agent.angularSpeed = 360f;
            agent.acceleration = 8f;
            agent.radius = 0.25f;
            agent.height = 1.7f;
            agent.stoppingDistance = 0.05f;
            agent.autoBraking = true;
        }

        public void WalkTo(Vector3 position)
        {
            lookAt = null;
            destination = position;
            // Without a usable agent only the destination is stored, and UpdateWalk walks straight
            // to it.
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // Snaps the target to the nearest NavMesh point within 2 m; when none is found,
                // the raw position is passed to SetDestination.
                if (NavMesh.SamplePosition(position, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                {
                    destination = hit.position;
                }
                agent.isStopped = false;
                agent.SetDestination(destination.Value);
            }
        }

        public void TurnTowards(Vector3 position)
        {
            lookAt = position;
        }

        /// <summary>Stands the character still (a step that is left early, a restart).</summary>
        public void Stop()
        {
            destination = null;
            lookAt = null;
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // Clearing destination already stops Update from walking; this also halts the
                // agent's own movement.
                agent.isStopped = true;
            }
        }

        public void SetTalking(bool talking)
        {
            SetBool(TalkId, talking);
        }

        /// <summary>The animation trigger of a <see cref="StoryAction.PlayAnimation"/> step; empty triggers are left out.</summary>
        public void PlayTrigger(string trigger)
        {
            if (animator != null && !string.IsNullOrWhiteSpace(trigger))
            {
                animator.SetTrigger(trigger.Trim());
            }
        }

        /// <summary>Plays the voice of a <see cref="StoryAction.Say"/> step: its own mostly spatial AudioSource on the character.</summary>
        public void Say(AudioClip clip)
        {
            if (clip == null)
            {
                return;
            }
            if (voice == null)
            {
                voice = gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 0.8f;
            }
            voice.clip = clip;
            voice.Play();
        }

        private void Update()
        {
            // A turn alone leaves speed at 0, so the Animator sees Speed 0 while the character
            // rotates in place.
            float speed = 0f;
            if (destination.HasValue)
            {
                speed = UpdateWalk();
            }
            if (lookAt.HasValue)
            {
                Vector3 direction = lookAt.Value - transform.position;
                // Flattening keeps the turn to yaw only, whatever the height of the target.
                direction.y = 0f;
                // A squared length below 0.0001 means the target is under 1 cm away on the ground,
                // so the turn is dropped.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    lookAt = null;
                }
                else
                {
                    Quaternion target = Quaternion.LookRotation(direction.normalized, Vector3.up);
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, target, TurnDegreesPerSecond * Time.deltaTime);
                    // Within 2 degrees counts as facing, so IsTurning clears without waiting for
                    // an exact match.
                    if (Quaternion.Angle(transform.rotation, target) < 2f)
                    {
                        lookAt = null;
                    }
                }
            }
            SetFloat(SpeedId, speed);
            Bob(speed);
        }

        private float UpdateWalk()
        {
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                // remainingDistance is only trusted once the path is computed; with UseNavMesh's
                // settings the threshold is max(0.15, 0.05) = 0.15 m.
                if (!agent.pathPending && agent.remainingDistance <= Mathf.Max(ArriveDistance, agent.stoppingDistance))
                {
                    destination = null;
                    return 0f;
                }
                // Reports the agent's measured speed, so the animation slows as the agent brakes.
                return agent.velocity.magnitude;
            }
            // Straight line (no NavMesh baked): snap when close, else walk the plane.
            Vector3 to = destination.Value;
            // The goal keeps the character's current height, so a straight walk never climbs or
            // sinks.
            Vector3 goal = new Vector3(to.x, transform.position.y, to.z);
            Vector3 delta = goal - transform.position;
            if (delta.magnitude <= ArriveDistance)
            {
                // For example, at 0.1 m from the goal the character is placed exactly on it.
                transform.position = goal;
                destination = null;
                return 0f;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta.normalized, Vector3.up),
                TurnDegreesPerSecond * Time.deltaTime);
            // MoveTowards never overshoots; at 1.1 m/s and 60 frames per second, each step is
            // about 0.018 m.
            transform.position = Vector3.MoveTowards(transform.position, goal, walkSpeed * Time.deltaTime);
            // Returns the configured speed, not the measured one.
            return walkSpeed;
        }

        private void Bob(float speed)
        {
            if (body == null)
            {
                return;
            }
            // The 0.05 threshold keeps small agent drift from starting the bob.
            if (speed > 0.05f)
            {
                bob += Time.deltaTime * 10f;
                // The absolute sine gives hops up to 0.05 m high; at 10 radians per second, one
                // hop lasts about 0.31 s.
                body.localPosition = bodyRest + Vector3.up * (Mathf.Abs(Mathf.Sin(bob)) * 0.05f);
            }
            else
            {
                bob = 0f;
                body.localPosition = bodyRest;
            }
        }

        private void SetFloat(int id, float value)
        {
            if (animator != null && HasParameter(id, AnimatorControllerParameterType.Float))
            {
                animator.SetFloat(id, value);
            }
        }

        private void SetBool(int id, bool value)
        {
            if (animator != null && HasParameter(id, AnimatorControllerParameterType.Bool))
            {
                animator.SetBool(id, value);
            }
        }

        private bool HasParameter(int id, AnimatorControllerParameterType type)
        {
            if (animator.runtimeAnimatorController == null)
            {
                return false; // no animator controller, so no parameters
            }
            // Scans every parameter on each call; both the name hash and the type must match.
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (parameter.nameHash == id && parameter.type == type)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
