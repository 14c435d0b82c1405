using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Valheim_Climbing_Mod
{
    /// <summary>
    /// Limb placement for climbing.
    ///
    /// Every frame each hand and foot is put on a grip on the surface being climbed and bent onto it
    /// with a two-bone solve. The limbs move to new grips one at a time along a climb cycle, the body
    /// balances and sways over the grips it holds, and at a top edge the body is carried over it.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public class ClimbRig : MonoBehaviour
    {
        /// <summary>Keep every joint of the climbing pose within the body's natural range.</summary>
        public static ConfigEntry<bool> JointLimits;

        private HumanPoseHandler _limitHandler;
        private HumanPose _limitPose;
        private static bool[] _limitedMuscles;
        private int _clampedMuscles;
        private float _clampMax;
        private Vector3[] _clampPositions;

        private static void BindAnatomy(ConfigFile config)
        {
            JointLimits = config.Bind("Animation", "JointLimits", true,
                "Keep every joint of the climbing pose within the body's natural range.");
        }

        // How far a hand may grip past its own side toward the body's middle (metres).
        private const float HandPastMiddle = 0.06f;

        // The lowest a hand may grip above the body's root: on a wall, and on a top surface.
        private const float HandLowest = 1f;
        private const float HandLowestOnTop = 0.55f;

        // How far out to its own side a hand may grip.
        private const float HandWidest = 0.8f;

        // How far a foot may go past its own side toward the middle, how high it may grip, and how
        // far out to its side.
        private const float FootPastMiddle = 0.04f;
        private const float FootHighest = 0.85f;
        private const float FootWidest = 0.45f;

        // The band of heights beside the head where a hand has to keep out to the side.
        private const float HeadBottom = 1.45f;
        private const float HeadTop = 1.95f;

        // How far out to its side a hand in that band has to grip.
        private const float HandBesideHead = 0.13f;

        // How close two hands or two feet may get.
        private const float HandsApart = 0.2f;
        private const float FeetApart = 0.18f;

        // How close a grip may get to the hand or foot on the same side.
        private const float HandAboveFoot = 0.35f;

        // Slack a held hand or foot gets before it counts as out of its zone.
        private const float ZoneMargin = 0.12f;
        private const float FootZoneMargin = 0.05f;

        // Further slack past which a held grip is let go at once.
        private const float LetGoOutOfZone = 0.08f;

        /// <summary>Whether a grip lies in the part of the body's frame the limb may reach into.</summary>
        private bool InZone(int i, Vector3 point, Vector3 normal, Vector3 lead, float margin = 0f)
        {
            var limb = _limbs[i];
            var body = _player.transform;
            // The point is taken in the body's frame, shifted back by the lead, so the zone is
            // judged where the body will be. x is multiplied by Side so outward is positive on
            // both sides.
            var local = body.InverseTransformDirection(point - body.position - lead);
            var outward = limb.Side * local.x;
            if (limb.IsArm)
            {
                // A normal more than 0.55 toward up (within about 57°) counts as a top, where a
                // hand may grip from 0.55 m up instead of 1 m.
                var lowest = Vector3.Dot(normal, body.up) > 0.55f ? HandLowestOnTop : HandLowest;
                // Between 1.45 and 1.95 m, beside the head, a hand must be at least 0.13 m out to
                // its side. Elsewhere it may cross the middle by up to 0.06 m.
                var inner = local.y > HeadBottom && local.y < HeadTop ? HandBesideHead : -HandPastMiddle;
                // The margin widens the inner limit by only half as much as the outer one.
                return outward >= inner - margin * 0.5f && outward <= HandWidest + margin &&
                       local.y >= lowest - margin;
            }

            // A foot has no lower limit, only a highest point at 0.85 m.
            return outward >= -FootPastMiddle - margin * 0.5f && outward <= FootWidest + margin &&
                   local.y <= FootHighest + margin;
        }

        /// <summary>Whether a found grip may be taken: in the limb's zone, facing it, not behind
        /// anything, and not too close to the other limbs' grips.</summary>
        private bool Acceptable(Limb limb, Vector3 point, Vector3 normal, Vector3 lead)
        {
            var i = Array.IndexOf(_limbs, limb);
            // The rule numbers are the columns of _rejected and are logged in this order: zone,
            // facing, blocked, pair, same side. While crawling onto a top the zone is not checked.
            if (Crawl() < 0.3f && !InZone(i, point, normal, lead)) return Reject(i, 0);

            var root = limb.Root.position + lead;
            // The surface must face the limb's root. A zero or negative dot means the grip is
            // edge-on or on the far side of the surface.
            if (Vector3.Dot(normal, root - point) <= 0f) return Reject(i, 1);

            // The line stops 5 cm off the surface along its normal, so the gripped surface cannot
            // block itself. A hit on the player's own body is ignored.
            if (Physics.Linecast(root, point + normal * 0.05f, out var hit, SurfaceMask,
                    QueryTriggerInteraction.Ignore) &&
                hit.collider.attachedRigidbody != _body)
                return Reject(i, 2);

            // Limbs are 0 left hand, 1 right hand, 2 left foot and 3 right foot, so i ^ 1 is the
            // other limb of the same kind (0↔1, 2↔3). A grip still being moved to counts at where
            // it is headed.
            var pair = _limbs[i ^ 1];
            if (pair.Planted &&
                Vector3.Distance(point, pair.Moving ? pair.To : pair.Grip) < (limb.IsArm ? HandsApart : FeetApart))
                return Reject(i, 3);

            // i ^ 2 is the limb on the same side (left hand 0 ↔ left foot 2). The same 0.35 m
            // spacing applies whichever of the two is looking.
            var sameSide = _limbs[i ^ 2];
            if (sameSide.Planted &&
                Vector3.Distance(point, sameSide.Moving ? sameSide.To : sameSide.Grip) < HandAboveFoot)
                return Reject(i, 4);

            return true;
        }

        private bool Reject(int i, int rule)
        {
            _rejected[i, rule]++;
            return false;
        }

        /// <summary>Whether a held grip has left the limb's zone.</summary>
        private bool OutOfZone(int i, float further = 0f)
        {
            var limb = _limbs[i];
            // Only settled grips are checked, judged where the body is now. The slack is 0.12 m
            // for a hand and 0.05 m for a foot, plus any further amount.
            return limb.Planted && !limb.Moving && Crawl() < 0.3f &&
                   !InZone(i, limb.Grip, limb.GripNormal, Vector3.zero,
                       (limb.IsArm ? ZoneMargin : FootZoneMargin) + further);
        }

        /// <summary>
        /// Keep the blended pose inside the muscle limits of Unity's human avatar, so a two-bone
        /// solve cannot bend a shoulder, hip or knee past its range.
        /// </summary>
        private void ClampToAnatomy()
        {
            // JointLimits is null until Bind runs, and the clamp is skipped until then.
            if (JointLimits == null || !JointLimits.Value || _animator == null || _animator.avatar == null) return;

            // Built once and shared by all rigs. HumanBodyBones lists the body, limbs and toes up
            // to RightToes, then the eyes, jaw and fingers, with UpperChest last. This selects
            // every body muscle but leaves out the eyes, jaw and fingers.
            if (_limitedMuscles == null)
            {
                _limitedMuscles = new bool[HumanTrait.MuscleCount];
                for (var i = 0; i < HumanTrait.MuscleCount; i++)
                {
                    var bone = HumanTrait.BoneFromMuscle(i);
                    _limitedMuscles[i] = bone <= (int)HumanBodyBones.RightToes ||
                                         bone == (int)HumanBodyBones.UpperChest;
                }
            }

            if (_limitHandler == null)
                _limitHandler = new HumanPoseHandler(_animator.avatar,
                    _animator.transform);

            _limitHandler.GetHumanPose(ref _limitPose);
            var changed = false;
            _clampedMuscles = 0;
            _clampMax = 0f;
            _clampNames = "";
            for (var i = 0; i < _limitPose.muscles.Length; i++)
            {
                if (!_limitedMuscles[i]) continue;
                var value = _limitPose.muscles[i];
                _clampMax = Mathf.Max(_clampMax, Mathf.Abs(value));
                // A HumanPose muscle value from −1 to 1 spans the avatar's range for that muscle.
                // _clampMax keeps the largest magnitude seen, clamped or not, for the log.
                if (value >= -1f && value <= 1f) continue;
                _clampNames += HumanTrait.MuscleName[i].Replace(" ", "") + ":" + value.ToString("F3") + ";";
                _limitPose.muscles[i] = Mathf.Clamp(value, -1f, 1f);
                _clampedMuscles++;
                changed = true;
            }

            // When nothing is over range, the round trip through SetHumanPose, which rewrites the
            // whole skeleton, is skipped.
            if (!changed) return;

            // Read before SetHumanPose, which also places the hips from the pose's body position
            // and rotation.
            var hipsPosition = _hips.position;
            var hipsRotation = _hips.rotation;
            // bone lengths and the hips stay where they were
            if (_clampPositions == null || _clampPositions.Length != _posed.Length)
                _clampPositions = new Vector3[_posed.Length];
            for (var i = 0; i < _posed.Length; i++) _clampPositions[i] = _posed[i].localPosition;
            _limitHandler.SetHumanPose(ref _limitPose);
            for (var i = 0; i < _posed.Length; i++) _posed[i].localPosition = _clampPositions[i];
            _hips.position = hipsPosition;
            _hips.rotation = hipsRotation;
        }

        /// <summary>Let the body hang off its grips with weight: sag, sway and shift over the
        /// supporting hands and feet.</summary>
        public static ConfigEntry<bool> Balance;

        private static void BindBalance(ConfigFile config)
        {
            Balance = config.Bind("Animation", "PhysicsBalance", false,
                "Let the body hang off its grips with weight: sag, sway and shift over the supporting " +
                "hands and feet.");
        }

        private bool BalanceOn => Balance == null || Balance.Value;

        private const float Gravity = 9.81f;

        /// <summary>Scales the forces and sway the balance gives the body. 1 = full strength.</summary>
        private const float Intensity = 0.6f;

        /// <summary>Scales the spring stiffnesses and gravity, so the body moves more slowly.</summary>
        private const float Slower = 0.75f;

        /// <summary>How firmly the hips are held up: a base stiffness plus more for the feet that support.</summary>
        private const float HoldBase = 40f, HoldFeet = 110f;

        /// <summary>How firmly the hips are pulled sideways over the grips.</summary>
        private const float ShiftStiffness = 55f;

        /// <summary>Damping of the hip springs as a ratio of critical damping.</summary>
        private const float DampingRatio = 0.85f;

        /// <summary>Most the hips may be out of centre (metres).</summary>
        private const float MaxShift = 0.45f;

        private const float MaxSideShift = 0.16f;

        private const float PreShiftTime = 0.08f;

        /// <summary>Force per metre a supporting limb pulls the hips with when stretched or squeezed.</summary>
        private const float GripStiffness = 350f;

        /// <summary>The fraction of a limb's length past which it starts to pull.</summary>
        private const float ArmStretch = 0.98f, LegStretch = 1f;

        /// <summary>Degrees the spine tilts per metre per second of hip shift, and the most it tilts.</summary>
        private const float SwayRoll = 18f, SwayPitch = 10f, MaxSway = 9f;

        private Transform _neck;
        private Vector2 _shift;
        private Vector2 _shiftVelocity;
        private Vector3 _capsuleVelocity;
        private Vector3 _capsuleAcceleration;
        private Vector3 _cog;
        private float _feetSupport, _hanging;
        private int _unbalancedFrames;

        private struct Segment
        {
            public Transform A, B;
            public float Mass;

            /// <summary>How far between A and B the segment's centre of mass sits, 0 at A.</summary>
            public float At;

            /// <summary>-1 none, else an index into the limbs whose grip is carried on this segment — so
            /// the centre of mass follows the hands and feet.</summary>
            public int Limb;
            /// <summary>
            /// The lower part of the limb, between its middle joint and its end.
            /// </summary>
            public bool Lower;
        }

        private Segment[] _segments;
        private bool _balanced = true;
        private readonly int[,] _rejected = new int[4, 5];
        private string _clampNames = "";

        /// <summary>How far the centre of gravity sits to the body's side.</summary>
        private float _cogBaseX;

        private void SetupBalance(Animator animator)
        {
            // Without a neck bone, the trunk runs from the hips to the head.
            _neck = animator.GetBoneTransform(HumanBodyBones.Neck) ?? _head;
            // The masses are fractions of the body and sum to 1.0: trunk 0.497, head 0.081, each
            // arm 0.028 + 0.022, and each leg 0.1 + 0.061.
            _segments = new[]
            {
                new Segment { A = _hips, B = _neck, Mass = 0.497f, At = 0.5f, Limb = -1 },
                new Segment { A = _head, B = _head, Mass = 0.081f, At = 0f, Limb = -1 },
                new Segment { Mass = 0.028f, At = 0.436f, Limb = 0 },
                new Segment { Mass = 0.022f, At = 0.6f, Limb = 0, Lower = true },
                new Segment { Mass = 0.028f, At = 0.436f, Limb = 1 },
                new Segment { Mass = 0.022f, At = 0.6f, Limb = 1, Lower = true },
                new Segment { Mass = 0.1f, At = 0.433f, Limb = 2 },
                new Segment { Mass = 0.061f, At = 0.5f, Limb = 2, Lower = true },
                new Segment { Mass = 0.1f, At = 0.433f, Limb = 3 },
                new Segment { Mass = 0.061f, At = 0.5f, Limb = 3, Lower = true },
            };
            _shift = _shiftVelocity = Vector2.zero;
            _capsuleVelocity = _capsuleAcceleration = Vector3.zero;
        }

        private Vector3 CentreOfGravity(Vector3[] targets, Vector3 offset)
        {
            var sum = Vector3.zero;
            var mass = 0f;
            foreach (var segment in _segments)
            {
                Vector3 at;
                if (segment.Limb < 0)
                {
                    if (segment.A == null || segment.B == null) continue;
                    // The head segment has A = B, so it sits at the head.
                    at = Vector3.Lerp(segment.A.position, segment.B.position, segment.At) + offset;
                }
                else
                {
                    // Limb segments lie on the line from root to target rather than on the bones,
                    // so the centre of gravity follows where the limbs are going. The upper part
                    // sits at At/2 along the line (0.218 for the upper arm); the lower part at 0.5
                    // + At/2 (0.8 for the forearm).
                    at = Vector3.Lerp(_limbs[segment.Limb].Root.position + offset, targets[segment.Limb],
                        segment.Lower ? 0.5f + 0.5f * segment.At : 0.5f * segment.At);
                }

                sum += at * segment.Mass;
                mass += segment.Mass;
            }

            // With no mass counted, the body's root is used.
            return mass > 0f ? sum / mass : _player.transform.position;
        }

        private bool Supporting(int i) =>
            _limbs[i].Planted && !_limbs[i].Moving && _limbs[i].Weight > 0.5f;

        /// <summary>
        /// True when the wall normal, −forward, is more than about 50° from world up (cos 50° ≈
        /// 0.64).
        /// </summary>
        private static bool Steep(Transform body) => Vector3.Dot(-body.forward, Vector3.up) < 0.64f;

        /// <summary>Where sideways the hips should go: over the supporting grips, leaving out the
        /// limbs about to move.</summary>
        private float SideTarget(Transform body, float cogX)
        {
            var sum = 0f;
            var weight = 0f;
            for (var i = 0; i < _limbs.Length; i++)
            {
                // A limb about to swing is left out, so the hips move off it before it lets go.
                if (!Supporting(i) || SwingsSoon(i)) continue;
                var w = _limbs[i].IsArm ? 0.4f : 0.6f;
                sum += Vector3.Dot(_limbs[i].Grip - body.position, body.right) * w;
                weight += w;
            }

            // Hands weigh 0.4 and feet 0.6. With the left hand at −0.23 and the feet at ±0.17:
            // (−0.092 + 0) / 1.6 ≈ −0.058, less the centre of gravity's side, kept within ±0.16 m.
            return weight > 0f ? Mathf.Clamp(sum / weight - cogX, -MaxSideShift, MaxSideShift) : 0f;
        }

        /// <summary>Shift the hips over the grips with springs, gravity and the body's acceleration.</summary>
        private void SolveBalance(Transform body, Vector3 up, Vector3 right, float dt, float crawl)
        {
            // With balance off the solve still runs, keeping the centre of gravity and the balance
            // check current, but weight 0 applies no shift or sway.
            var weight = BalanceOn ? _weight : 0f;
            if (dt <= 0f || _segments == null) return;

            var velocity = _velocity;
            var acceleration = (velocity - _capsuleVelocity) / dt;
            _capsuleVelocity = velocity;
            // Acceleration is capped at 20 m/s² and smoothed at rate 12 per second, so one jerky
            // frame does not kick the hips.
            _capsuleAcceleration = Vector3.Lerp(_capsuleAcceleration, Vector3.ClampMagnitude(acceleration, 20f),
                Mathf.Clamp01(dt * 12f));
            var inertia = new Vector2(Vector3.Dot(_capsuleAcceleration, right), Vector3.Dot(_capsuleAcceleration, up));

            var feet = 0;
            for (var i = 2; i < 4; i++)
                if (Supporting(i)) feet++;
            // Feet support (0, 0.5 or 1) eases at 6 per second, so a foot lifting off does not
            // drop the hips at once.
            _feetSupport = Mathf.MoveTowards(_feetSupport, feet / 2f, dt * 6f);

            var cog = CentreOfGravity(_target, Vector3.zero);
            _cogBaseX = Vector3.Dot(cog - body.position, right);
            var side = SideTarget(body, _cogBaseX);

            var hanging = _active && !Mantling ? 1f - crawl : 0f;
            // Hanging is 1 on the wall and eases to 0 while crawling or during the short crawl
            // after release.
            _hanging = Mathf.MoveTowards(_hanging, hanging, dt * 4f);

            var hold = (HoldBase + HoldFeet * _feetSupport) * Slower;
            // Critical damping for a unit mass is 2√k. With both feet holding, hold = (40 + 110) ×
            // 0.75 = 112.5 and damping = 2 × 0.85 × √112.5 ≈ 18.0. With no feet, hold = 30 and
            // damping ≈ 9.3.
            var holdDamping = 2f * DampingRatio * Mathf.Sqrt(hold);
            var sideHold = ShiftStiffness * Slower;
            var sideDamping = 2f * DampingRatio * Mathf.Sqrt(sideHold);

            // The solve uses substeps of at most 1/120 s. At 60 fps that is 2 substeps; below 15
            // fps it stays at 8 and each substep is longer.
            var steps = Mathf.Clamp(Mathf.CeilToInt(dt / (1f / 120f)), 1, 8);
            var h = dt / steps;
            for (var s = 0; s < steps; s++)
            {
                var before = _shift;
                // Hanging fully, gravity pulls −9.81 × 0.6 × 0.75 ≈ −4.41. Before grip forces, the
                // hips settle about 4.41 / 112.5 ≈ 4 cm low with both feet holding and about 15 cm
                // low with none.
                var force = new Vector2(
                    sideHold * (side * Intensity - _shift.x) - sideDamping * _shiftVelocity.x,
                    -hold * _shift.y - holdDamping * _shiftVelocity.y - Gravity * Intensity * Slower * _hanging);
                // The hips lag the capsule: its acceleration pushes them the other way, scaled by
                // how much the body hangs.
                force -= inertia * (_hanging * Intensity);
                if (_hanging > 0f) force += GripForce(body, up, right) * _hanging;
                // When not hanging, an extra sideways spring pulls the shift back to centre.
                if (_hanging < 1f) force.x -= ShiftStiffness * (1f - _hanging) * _shift.x;

                _shiftVelocity += force * h;
                _shift += _shiftVelocity * h;
                _shift = Vector2.ClampMagnitude(_shift, MaxShift);
                // Velocity is taken from the clamped shift, so pressing against MaxShift does not
                // store speed.
                _shiftVelocity = (_shift - before) / h;
            }

            // The visual root carries the shift; the hips are not moved directly.
            if (_visual != null && weight > 0f)
                _visual.position += (right * _shift.x + up * _shift.y) * weight;

            _cog = CentreOfGravity(_target, (right * _shift.x + up * _shift.y) * weight);

            if (weight > 0f && _spine.Length != 0)
            {
                // Sway follows the shift's speed. 0.5 m/s sideways gives 9°, which is the cap,
                // then × weight × 0.6 = 5.4° at full weight.
                var roll = Mathf.Clamp(-_shiftVelocity.x * SwayRoll, -MaxSway, MaxSway) * (weight * Intensity);
                var pitch = Mathf.Clamp(_shiftVelocity.y * SwayPitch, -MaxSway, MaxSway) * (weight * Intensity);
                _spine[0].rotation = Quaternion.AngleAxis(roll, body.forward) *
                                     Quaternion.AngleAxis(pitch, right) * _spine[0].rotation;
            }

            _balanced = BalancedNow(body);
            // Counted under the same condition that logs ok=0: only when fully hanging at full
            // weight.
            if (!_balanced && _hanging >= 1f && _weight >= 1f) _unbalancedFrames++;
        }

        /// <summary>The pull the supporting limbs put on the hips where they are stretched or squeezed.</summary>
        private Vector2 GripForce(Transform body, Vector3 up, Vector3 right)
        {
            var force = Vector2.zero;
            for (var i = 0; i < _limbs.Length; i++)
            {
                if (!Supporting(i)) continue;
                var limb = _limbs[i];
                var length = limb.UpperLength + limb.LowerLength;
                // The root is offset by the shift being integrated, since the bones have not been
                // moved yet this frame.
                var root = limb.Root.position + right * _shift.x + up * _shift.y;
                var toGrip = limb.Grip - root;
                var distance = toGrip.magnitude;
                var longest = length * (limb.IsArm ? ArmStretch : LegStretch);
                var shortest = length * 0.45f;
                // Only the part past the limits pulls. An arm of 0.6 m starts pulling beyond 0.588
                // m, so a grip 0.65 m away gives 0.062 × 350 ≈ 21.7 toward the grip. Under 0.27 m
                // the stretch is negative and it pushes away.
                var stretch = distance > longest ? distance - longest
                    : distance < shortest ? distance - shortest : 0f;
                if (stretch == 0f || distance < 0.0001f) continue;
                var pull = toGrip / distance * (GripStiffness * stretch);
                force += new Vector2(Vector3.Dot(pull, right), Vector3.Dot(pull, up));
            }

            return force;
        }

        /// <summary>Whether the centre of gravity lies sideways between the supporting grips.</summary>
        private bool BalancedNow(Transform body)
        {
            var lowest = float.MaxValue;
            var highest = float.MinValue;
            var hands = 0;
            var supports = 0;
            for (var i = 0; i < _limbs.Length; i++)
            {
                if (!Supporting(i)) continue;
                var x = Vector3.Dot(_limbs[i].Grip - body.position, body.right);
                lowest = Mathf.Min(lowest, x);
                highest = Mathf.Max(highest, x);
                supports++;
                if (_limbs[i].IsArm) hands++;
            }

            // With no supporting limb the body never counts as balanced.
            if (supports == 0) return false;
            var cogX = Vector3.Dot(_cog - body.position, body.right);
            // The centre of gravity may lie up to 0.2 m beyond the outermost supports. On a steep
            // face at least one hand must hold, unless the body is crawling.
            return cogX > lowest - 0.2f && cogX < highest + 0.2f &&
                   (hands > 0 || !Steep(body) || Crawl() > 0.3f);
        }

        private string DescribeBalance(Transform body)
        {
            var cog = body.InverseTransformPoint(_cog);
            var ok = !_balanced && _hanging >= 1f && _weight >= 1f ? 0 : 1;
            return $" bal shift=({_shift.x:F2},{_shift.y:F2}) cog=({cog.x:F2},{cog.y:F2},{cog.z:F2}) feet={_feetSupport:F2}" +
                   $" phase={_phase:F2} hang={_hanging:F2} ok={ok}";
        }

        /// <summary>Where each limb's swing window starts in the climb cycle, as a fraction of it.</summary>
        private static readonly float[] SwingStart = { 0.00f, 0.50f, 0.62f, 0.12f };

        /// <summary>… and the fraction at which it ends.</summary>
        private static readonly float[] SwingEnd = { 0.42f, 0.92f, 1.00f, 0.50f };

        /// <summary>Centre of each limb's reach, sideways and up from the body's root (metres).</summary>
        private static readonly Vector2[] ReachCentre =
        {
            new Vector2(-0.23f, 1.78f),
            new Vector2( 0.23f, 1.78f),
            new Vector2(-0.17f, 0.38f),
            new Vector2( 0.17f, 0.38f),
        };

        /// <summary>Semi-axes of each limb's reach along the climb and sideways (metres).</summary>
        private static readonly float[] ReachHalf = { 0.275f, 0.275f, 0.24f, 0.24f };
        private static readonly float[] ReachHalfSideways = { 0.16f, 0.16f, 0.14f, 0.14f };
        /// <summary>
        /// A direction scaled onto the reach ellipse. Limb 0 climbing straight up (0, 1) gives
        /// (−0.23, 1.78 + 0.275) = (−0.23, 2.055).
        /// </summary>
        private static Vector2 ReachPoint(int i, Vector2 m) => ReachCentre[i] +
            new Vector2(m.x * ReachHalfSideways[i], m.y * ReachHalf[i]);

        /// <summary>How far along a limb's reach ellipse the given direction falls (metres).</summary>
        private static float Sweep(int i, Vector2 m) => new Vector2(
            m.x * ReachHalfSideways[i], m.y * ReachHalf[i]).magnitude;

        /// <summary>The spots the first hands and feet grip, in the same frame.</summary>
        private static readonly Vector2[] FirstGrip =
        {
            new Vector2(-0.22f, 1.72f), new Vector2(0.22f, 1.78f),
            new Vector2(-0.17f, 0.45f), new Vector2(0.17f, 0.30f),
        };

        /// <summary>How far the body climbs straight up per cycle (metres).</summary>
        private const float CycleDistance = 0.9f;

        /// <summary>How far a sideways cycle travels.</summary>
        private const float CycleDistanceSideways = 0.55f;

        /// <summary>
        /// A cycle is 0.9 m straight up, 0.55 m sideways, and about 0.65 m on a 45° diagonal (|x| ≈
        /// 0.707). Climbing 9 cm straight up is 0.1 of a cycle.
        /// </summary>
        private float Cycle => Mathf.Lerp(CycleDistance, CycleDistanceSideways, Mathf.Abs(_moveDir.x));

        private const float MinSwingTime = 0.45f;

        /// <summary>Distance over which the climb direction follows a change (metres).</summary>
        private const float DirectionSettle = 0.06f;

        private float _phase;
        private Vector2 _moveDir = Vector2.up;

        /// <summary>
        /// One flag per climb-over step.
        /// </summary>
        private readonly bool[] _stepDone = new bool[6];
        /// <summary>
        /// Which climb-over step each limb is moving for; −1 means none.
        /// </summary>
        private readonly int[] _limbStep = { -1, -1, -1, -1 };

        private static float Wrap(float x) => x - Mathf.Floor(x);
        /// <summary>
        /// Length of a window as a fraction of the cycle, never below 0.0001. Limb 2 gives 1.00 −
        /// 0.62 = 0.38, and a window whose end equals its start counts as the whole cycle rather
        /// than zero, so dividing by it stays finite.
        /// </summary>
        private static float WindowLength(int i) => Wrap(SwingEnd[i] - SwingStart[i] - 0.0001f) + 0.0001f;

        private void ResetGait()
        {
            // Starts just short of the wrap, so limb 0's window at 0.00 opens after 0.05 of a
            // cycle, which is 4.5 cm of straight climb.
            _phase = 0.95f;
            _moveDir = Vector2.up;
        }

        private const float FullSwing = 0.45f;
        private const float ShortSwingTime = 0.2f;

        /// <summary>Move the cycle on with the body, in the direction it is going, and give back how far
        /// along the cycle the step carried it.</summary>
        private float AdvanceGait(Vector3 moved, Vector3 up, Vector3 right, float crawl)
        {
            if (crawl > 0.3f)
            {
                // crawling onto a top: the cycle runs with the distance moved, straight up
                _moveDir = Vector2.up;
                // While crawling, 0.9 m of movement in any direction is one cycle.
                var cycles = moved.magnitude / CycleDistance;
                _phase = Wrap(_phase + cycles);
                return cycles;
            }

            var onWall = new Vector2(Vector3.Dot(moved, right), Vector3.Dot(moved, up));
            var magnitude = onWall.magnitude;
            // After 6 cm of movement the direction is 63% of the way to the new one. Movement
            // under 1 mm keeps the old direction.
            if (magnitude > 0.001f)
            {
                // An exponential in the distance moved, so the direction settles the same at any speed.
                _moveDir = Vector2.Lerp(_moveDir, onWall / magnitude,
                    1f - Mathf.Exp(-magnitude / DirectionSettle)).normalized;
            }

            // the faster the climb, the less of the cycle each metre of it is
            var count = magnitude / Cycle;
            _phase = Wrap(_phase + count);
            return count;
        }

        /// <summary>Whether a limb's window starts between two phases.</summary>
        private bool SwingDue(int i, float before, float step) =>
            step > 0f && Wrap(SwingStart[i] - before) < step;

        /// <summary>Where the phase puts a holding limb now: from the front of its reach at the end of
        /// its window to the back of it at the start of the next.</summary>
        private Vector2 StanceSpot(int i)
        {
            // The stance runs from this window's end to the next start and is 1 − window length
            // long: 1 − 0.42 = 0.58 for limb 0. At phase 0.71 the limb is 0.29 into it, so t = 0.5
            // and it sits at its reach centre.
            var window = 1f - WindowLength(i);
            var at = Wrap(_phase - SwingEnd[i]);
            var t = at > window ? 0f : at / window;
            return Vector2.Lerp(ReachPoint(i, _moveDir), ReachPoint(i, -_moveDir), t);
        }

        /// <summary>Send a limb to a grip where the climb is going.</summary>
        private void BeginSwing(int i, Transform body, Vector3 up, Vector3 right,
            Vector3 wallNormal, float speed, Vector2 spot, float window)
        {
            var limb = _limbs[i];

            // How far ahead the body will have moved by the time the swing lands.
            var lead = Mathf.Min(window * Cycle / Mathf.Max(speed, 0.25f), FullSwing);

            // where the body is headed, not where it is
            var ahead = Vector3.ClampMagnitude(_velocity * lead, 0.5f);

            // The lead is the time to climb through the window, assuming at least 0.25 m/s and
            // capped at 0.45 s. A window of 0.42 at 0.9 m per cycle and 1 m/s gives 0.378 s, and
            // the grip is sought up to 0.5 m ahead along the velocity. If no grip is found, the
            // limb is left as it was.
            if (!GaitGrip(limb, body, up, right, wallNormal, spot, ahead, out var point, out var toNormal))
                return;

            if (!limb.Planted)
            {
                // coming off the free path: start from where the limb is shown
                limb.Planted = true;
                limb.Grip = limb.Shown;
                // A limb with no shown normal takes the new grip's normal.
                limb.GripNormal = limb.Normal.sqrMagnitude > 0.5f ? limb.Normal : toNormal;
            }

            limb.Moving = true;
            limb.MoveT = 0f;
            // MoveDuration is measured in cycles, not seconds.
            limb.MoveDuration = window;
            limb.From = limb.Grip;
            limb.To = point;
            limb.ToNormal = toNormal;

            // The lift off the surface and the swing time both scale with how far the limb travels.
            var dist = Mathf.Clamp01(Vector3.Distance(limb.From, limb.To) / FullSwing);
            // Lift and swing time scale with distance over 0.45 m. A 0.225 m hand move gives dist
            // 0.5, a lift of 0.18 × 0.575 ≈ 0.10 m and a swing time of 0.325 s. Moves of 0.45 m or
            // more lift the full amount over 0.45 s.
            limb.Lift = (limb.IsArm ? 0.18f : 0.14f) * Mathf.Lerp(0.15f, 1f, dist);
            limb.SwingTime = Mathf.Lerp(ShortSwingTime, FullSwing, dist);
        }

        /// <summary>Find a surface for a limb's next grip: a foothold on the top while crawling, a
        /// ledge for a hand, a face grip lower and further in, and a ledge for a foot.</summary>
        private bool GaitGrip(Limb limb, Transform body, Vector3 up, Vector3 right,
            Vector3 wallNormal, Vector2 spot, Vector3 lead, out Vector3 point, out Vector3 normal)
        {
            // Crawling onto a top: a foot looks straight down for the top at several depths.
            if (!limb.IsArm && Crawl() > 0.3f)
                foreach (var back in KneelBack)
                {
                    // Probe depths run from 0.35 m out from the wall to 0.3 m into it. Starting
                    // 0.6 m up with a 2 m ray, each probe reaches 1.4 m below the hip. A hit
                    // counts only if it faces up, lies 0.5 m above where the climb started, and is
                    // 0.45–1.05 limb lengths away.
                    var from = limb.Root.position + lead + wallNormal * back +
                               right * (limb.Side * 0.08f) + up * 0.6f;
                    if (Physics.Raycast(from, -up, out var hit, 2f, SurfaceMask,
                            QueryTriggerInteraction.Ignore) &&
                        hit.collider.attachedRigidbody != _body &&
                        Vector3.Dot(hit.normal, up) > 0.5f && hit.point.y > _startHeight + 0.5f &&
                        ReachFrom(limb, hit.point, lead) <= 1.05f &&
                        ReachFrom(limb, hit.point, lead) >= MinReach) { point = hit.point; normal = hit.normal; return true; }
                }

            var foot = body.position + lead;
            var target = foot + right * spot.x + up * spot.y;

            // Hands try a ledge first; feet try one only after every face spot has failed.
            if (limb.IsArm && LedgeGrip(limb, target, wallNormal, up, lead, out point, out normal)) return true;

            foreach (var rung in Lowering)
                foreach (var kept in Inwards)
                {
                    // Each rung lowers a hand's spot by the rung but raises a foot's by half of
                    // it, and each inward step pulls the spot toward the middle by that share. A
                    // hand spot at (−0.23, 1.8) with rung 0.3 and inward 0.5 becomes (−0.115,
                    // 1.5).
                    var at = foot + right * (spot.x * (1f - kept)) + up * (spot.y - rung * (limb.IsArm ? 1f : -0.5f));
                    if (FaceGrip(limb, at, wallNormal, lead, out point, out normal)) return true;
                }

            if (!limb.IsArm && LedgeGrip(limb, target, wallNormal, up, lead, out point, out normal)) return true;

            // When nothing is found, the spot itself is returned with false.
            point = target;
            normal = wallNormal;
            return false;
        }

        /// <summary>How far a point is from a limb's root moved by the lead, in limb lengths.</summary>
        private static float ReachFrom(Limb limb, Vector3 point, Vector3 lead) =>
            Vector3.Distance(limb.Root.position + lead, point) / (limb.UpperLength + limb.LowerLength);

        /// <summary>How far a limb's grip has fallen behind its reach centre against the climb direction.</summary>
        private float Trailing(int i, Transform body, Vector3 up, Vector3 right)
        {
            var offset = _limbs[i].Grip - body.position;
            return -Vector2.Dot(new Vector2(Vector3.Dot(offset, right), Vector3.Dot(offset, up)) -
                                ReachCentre[i], _moveDir);
        }

        /// <summary>Whether a limb is moving or about to start its window.</summary>
        private bool SwingsSoon(int i, float ahead = 0.1f)
        {
            if (_limbs[i].Moving) return true;
            return Wrap(SwingStart[i] - _phase) < ahead;
        }

        private static readonly float[] Lowering = { 0f, 0.15f, 0.3f, 0.45f, 0.6f };
        private static readonly float[] Inwards = { 0f, 0.5f, 0.85f };
        private static readonly float[] KneelBack = { 0.35f, 0.15f, 0f, -0.15f, -0.3f };

        private const float LedgeReach = 1.4f;
        private const float MaxHold = 1.5f;
        // The closest a grip may be to a limb's root, in limb lengths.
        private const float MinReach = 0.45f;
        private const float SoftReach = 0.05f;
        // Below this share of the pole off the limb's line, the last bend direction is kept.
        private const float PoleFlip = 0.35f;

        private const float MaxWristTurn = 60f;
        private const float PalmTime = 0.15f;
        private const float FreeNormalRate = 10f;

        public static bool IsMantling(Player player)
        {
            var rig = player != null ? player.GetComponent<ClimbRig>() : null;
            return rig != null && rig._mantling;
        }

        /// <summary>Start climbing over a top edge ahead: find the top surface and the face, work out
        /// where the edge is, and key the climb from where the hips are.</summary>
        private bool BeginMantle(Transform body)
        {
            var up = Vector3.up;

            var heading = Vector3.ProjectOnPlane(body.forward, up);
            if (heading.sqrMagnitude < 0.01f) return false;
            heading.Normalize();
            // The ray starts 2.4 m up and 0.65 m ahead and runs 2.9 m down, reaching 0.5 m below
            // the body's root.
            if (!Physics.Raycast(body.position + up * 2.4f + heading * 0.65f, -up,
                    out var top, 2.9f, SurfaceMask, QueryTriggerInteraction.Ignore) ||
                top.collider.attachedRigidbody == _body) return false;
            var topNormal = top.normal;
            if (!Physics.Raycast(body.position + up * 0.5f, heading, out var face,
                    1.5f, SurfaceMask, QueryTriggerInteraction.Ignore)) return false;

            // The edge is where the face and the top meet; the slope is clamped so a steep top
            // does not divide by zero.
            var cos = Mathf.Max(Vector3.Dot(topNormal, up), 0.3f);
            // Slope is the top's rise per metre along the heading: a flat top gives 0. The 0.3
            // floor on the cosine holds for a top up to about 73° from flat.
            _slope = -Vector3.Dot(topNormal, heading) / cos;
            // This solves dot(face + up·h − top, n) = 0 for h, the height on the vertical through
            // the face hit where the top's plane lies.
            _edge = face.point + up * (Vector3.Dot(top.point - face.point, topNormal) / cos);
            _inward = heading;
            _mantleUp = up;
            _mantleStartY = body.position.y;
            _mantleTopY = _edge.y;
            _stepSeen = false;
            _mantleP = 0f;
            // Each step fires once per climb over.
            Array.Clear(_stepDone, 0, _stepDone.Length);
            for (var i = 0; i < 4; i++) _limbStep[i] = -1;

            // Key the climb to where the hips were last frame.
            var before = _lastHips != Vector3.zero ? _lastHips : _hips.position;
            // The first hip key becomes the hips' distance along the top and their height over it,
            // so the keyed path starts where the hips already are. _lastHips is zero until a frame
            // has recorded it.
            var along = Vector3.Dot(before - _edge, heading);
            _hipKey[0] = new Vector2(along, before.y - TopPoint(along).y);

            _shift = _shiftVelocity = Vector2.zero;
            _lean = _leanVelocity = 0f;
            _topCrawl = 0f;
            _mantleUntil = 0f;

            // Every limb holds where it is shown.
            foreach (var limb in _limbs)
            {
                limb.Moving = false;
                limb.Planted = true;
                limb.Grip = limb.Shown;
            }

            _mantling = true;
            return true;
        }

        /// <summary>The top surface at a distance along the climb from the edge.</summary>
        private Vector3 TopPoint(float along) => _edge + _inward * along + _mantleUp * (along * _slope);

        /// <summary>Advance the climb over the top from how far the body has got: up toward the edge
        /// while climbing, forward while stepping on, and on in time once the climb has ended.</summary>
        private void AdvanceMantle(Transform body, float dt)
        {
            var data = ClimbingState.GetOrCreate(_player);
            var progress = _mantleP;
            if (data.isClimbing && !data.steppingOn)
            {
                // While climbing, progress runs 0 to 0.65 by height risen over the rise to 3 cm
                // above the edge (at least 5 cm). Starting 1 m below an edge, rising 0.515 m gives
                // 0.5 × 0.65 = 0.325.
                var across = Mathf.Clamp01((body.position.y - _mantleStartY) /
                                           Mathf.Max(_mantleTopY + 0.03f - _mantleStartY, 0.05f));
                progress = Mathf.Max(progress, 0.65f * across);
            }
            else if (data.isClimbing)
            {
                if (!_stepSeen)
                {
                    _stepSeen = true;
                    _stepStart = body.position;
                }

                var stepped = Vector3.Dot(body.position - _stepStart, _inward);
                // While stepping on, progress runs 0.65 to 0.86 over the first 0.55 m moved
                // inward.
                progress = Mathf.Max(progress, 0.65f + 0.21f * Mathf.Clamp01(stepped / 0.55f));
            }
            else
            {
                // Once the climb has ended, progress runs on in time from 0.86 to 1 over 0.35 s.
                progress = Mathf.Max(progress, MantleStandFrom) + dt * (1f - MantleStandFrom) / MantleStandTime;
            }
            // Every branch takes the larger of the old and new value, so progress never goes back.
            _mantleP = Mathf.Min(progress, 1f);
        }

        /// <summary>The keyed value at a point of the climb, eased between the keys either side.</summary>
        private static float Key(float[] at, float[] values, float p)
        {
            // Keys must rise strictly. Below the first key SmoothStep clamps, giving the first
            // value; past the last key the last value is returned.
            for (var i = 1; i < at.Length; i++)
                if (p <= at[i])
                    return Mathf.Lerp(values[i - 1], values[i],
                        Mathf.SmoothStep(0f, 1f, (p - at[i - 1]) / (at[i] - at[i - 1])));
            return values[values.Length - 1];
        }

        private static Vector2 Key(float[] at, Vector2[] values, float p)
        {
            for (var i = 1; i < at.Length; i++)
                if (p <= at[i]) return Vector2.Lerp(values[i - 1], values[i],
                    Mathf.SmoothStep(0f, 1f, (p - at[i - 1]) / (at[i] - at[i - 1])));
            return values[values.Length - 1];
        }

        /// <summary>Find a grip for one step of the climb over the top: straight down onto the top,
        /// or straight in onto the face below the edge.</summary>
        private bool MantleGrip(MantleStep step, Limb limb, out Vector3 point, out Vector3 normal)
        {
            var across = Vector3.Cross(_mantleUp, _inward) * (limb.Side * (limb.IsArm ? 0.22f : 0.14f));
            if (step.OnTop)
            {
                if (Physics.Raycast(TopPoint(step.Along) + across + _mantleUp * 0.5f, -_mantleUp,
                        out var hit, 1.2f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                    hit.collider.attachedRigidbody != _body)
                { point = hit.point; normal = hit.normal; return true; }
            }
            else if (Physics.Raycast(_edge + _mantleUp * step.Height + across - _inward * 0.5f,
                         _inward, out var hit, 1.2f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                     hit.collider.attachedRigidbody != _body)
            { point = hit.point; normal = hit.normal; return true; }

            point = Vector3.zero; normal = Vector3.zero;
            return false;
        }

        /// <summary>One frame of climbing over a top edge: each step's limb swings to its grip when the
        /// climb reaches its window, the hips follow the keyed path, and the climb ends at the top.</summary>
        private bool MantleFrame(Transform body, float dt)
        {
            AdvanceMantle(body, dt);

            var p = _mantleP;
            var up = _mantleUp;
            var along = Vector3.Cross(up, _inward);

            for (var i = 0; i < MantleSteps.Length; i++)
            {
                var step = MantleSteps[i];
                // A step whose grip is not found is still marked done, and the limb keeps its
                // hold.
                if (_stepDone[i] || p < step.From) continue;
                _stepDone[i] = true;
                var limb = _limbs[step.Limb];
                if (MantleGrip(step, limb, out var point, out var toNormal))
                {
                    limb.From = limb.Planted ? limb.Grip : limb.Shown;
                    limb.To = point;
                    limb.ToNormal = toNormal;
                    limb.Moving = true;
                    limb.Planted = true;
                    limb.Lift = limb.IsArm ? 0.18f : 0.14f;
                    limb.SwingTime = 0.45f;
                    // Limbs 2 and 3 each have two steps; this records which step's window drives
                    // the arc.
                    _limbStep[step.Limb] = i;
                }
            }

            // The hands let go near the end of the climb.
            for (var i = 0; i < 2; i++)
                if (_mantleP >= MantleHandsOff && _limbs[i].Planted)
                {
                    // From 0.86 on the hands hang free from where they were last shown; every foot
                    // step has ended by 0.84.
                    _limbs[i].Planted = false;
                    _limbs[i].Moving = false;
                    _limbs[i].FreeLocal = body.InverseTransformPoint(_limbs[i].Shown);
                }

            var lean = Key(HipKeyAt, LeanKey, p);

            // The lean and the hip path fade out as the body stands up.
            var off = Mathf.SmoothStep(0f, 1f, (p - MantleStandFrom) / (1f - MantleStandFrom));
            // off rises from 0 at 0.86 to 1 at the end, fading out both the lean and the hip path.
            _hips.rotation = Quaternion.AngleAxis(lean * (1f - off), along) * _hips.rotation;
            if (dt > 0f)
                _bend = Mathf.SmoothDamp(_bend, 0f,
                    ref _bendVelocity, MantleBendFade, 240f, dt);
            // The torso bend left over from the wall climb fades to 0 over about 0.25 s.
            ApplyBend(along, _bend * _weight);

            var height = Key(HipKeyAt, _hipKey, p);
            var hipsTarget = TopPoint(height.x) + up * height.y;
            if (_visual != null)
            {
                _visual.localPosition = _visualRest;
                // The visual root is moved so the hips land on the keyed point, fading with off.
                _visual.position += (hipsTarget - _hips.position) * (1f - off);
            }

            for (var i = 0; i < _limbs.Length; i++)
            {
                var limb = _limbs[i];
                Vector3 grip;
                Vector3 n;
                if (limb.Moving)
                {
                    var step = MantleSteps[_limbStep[i]];
                    // t runs from 0 to 1 over the step's own window of progress, not over time.
                    var t = Mathf.SmoothStep(0f, 1f, (p - step.From) / (step.To - step.From));
                    // An arc over the rise between the grips.
                    var lift = Mathf.Max(limb.To.y - limb.From.y, 0f) + (limb.IsArm ? 0.15f : 0.25f);
                    // The control point sits above the start by the rise plus 0.15 m (hand) or
                    // 0.25 m (foot). A quadratic curve reaches half of that at t = 0.5, so a level
                    // foot move peaks 0.125 m up.
                    var crest = limb.From + up * lift;
                    grip = (1f - t) * (1f - t) * limb.From + 2f * t * (1f - t) * crest + t * t * limb.To;
                    n = Vector3.Slerp(limb.GripNormal, limb.ToNormal, t);
                    if (t >= 1f)
                    {
                        limb.Moving = false;
                        limb.Grip = limb.To;
                        limb.GripNormal = limb.ToNormal;
                    }
                }
                else if (limb.Planted)
                {
                    grip = limb.Grip;
                    n = limb.GripNormal;

                    // As the body stands up, a foot moves onto whatever is below its hip.
                    if (!limb.IsArm && off > 0f &&
                        Physics.Raycast(limb.Root.position + along * (limb.Side * 0.04f) + up * 0.3f, -up,
                            out var hitRest, 2.5f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                        hitRest.collider.attachedRigidbody != _body)
                    {
                        grip = Vector3.Lerp(limb.Grip, hitRest.point, off);
                        n = Vector3.Slerp(n, hitRest.normal, off);
                        // The grip is stored only once the body has fully stood up.
                        if (off >= 0.999f)
                        {
                            limb.Grip = hitRest.point;
                            limb.GripNormal = hitRest.normal;
                        }
                    }
                }
                else
                {
                    var local = body.InverseTransformPoint(limb.Root.position -
                                up * 0.5f + along * (limb.Side * 0.08f));
                    // A free hand drifts toward a spot below its shoulder at rate 6 per second.
                    limb.FreeLocal = Vector3.Lerp(limb.FreeLocal, local, Mathf.Clamp01(dt * 6f));
                    grip = body.TransformPoint(limb.FreeLocal);
                    n = FreeNormal(limb, -_inward, dt);
                }

                _target[i] = grip;
                _targetNormal[i] = n;
                var onto = Vector3.Dot(n, up) > 0.5f;
                Vector3 pole;
                if (limb.IsArm)
                {
                    pole = -up * 0.5f + along * (limb.Side * 0.7f) - _inward * 0.2f;
                }
                else if (onto)
                {
                    // A foot on the top: the knee points up and forward until the hips are well
                    // above the foot, then forward.
                    var over = Vector3.Dot(_hips.position - _target[i], up);
                    var lifted = _inward * 0.6f + up * 0.6f;
                    // The knee turns from lifted to forward as the hips rise from 0.4 to 0.8 m
                    // above the foot.
                    pole = Vector3.Slerp(lifted, _inward, Mathf.Clamp01((over - 0.4f) / 0.4f)) +
                           along * (limb.Side * 0.2f);
                }
                else
                {
                    pole = _inward * 0.7f + along * (limb.Side * 0.4f) - up * 0.1f;
                }

                var amount = _weight * limb.Weight;
                if (amount <= 0f) continue;

                var surface = _target[i] + n * (limb.IsArm ? 0.04f : 0.06f);
                SolveTwoBone(limb, surface, pole, amount);
                limb.Shown = limb.End.position;
                limb.Normal = n;
                if (limb.IsArm) OrientHand(limb, n, _inward, amount * PalmOn(limb, dt));
            }

            if (_mantleP >= 1f)
            {
                // The body is up: the grips release and it straightens out.
                _mantling = false;
                _active = false;
                return false;
            }

            return true;
        }

        /// <summary>Bind every setting of the rig.</summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Animation", "LimbPlacement", true,
                "Place hands and feet on the surface being climbed.");
            ShowTargets = config.Bind("Debug", "ShowLimbTargets", false,
                "Draw a marker at every hand and foot grip and the limbs as lines, and log the rig's state every frame.");
            BindBalance(config);
            BindAnatomy(config);
            BindSway(config);

            LogRig = config.Bind("Debug", "LogRig", false,
                "Write the rig's state to the log every frame.");
            SkinOffscreen = config.Bind("Debug", "SkinOffscreen", false,
                "Keep skinning the climbing player's meshes when no camera sees them, for recordings made with an off-screen camera.");
        }

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> ShowTargets;
        public static ConfigEntry<bool> SkinOffscreen;
        public static ConfigEntry<bool> LogRig;
        public static ManualLogSource Log;

        /// <summary>Turned on when the player starts climbing.</summary>
        public static void Attach(Player player, Animator animator)
        {
            if (Enabled != null && !Enabled.Value) return;
            var rig = player.GetComponent<ClimbRig>() ?? player.gameObject.AddComponent<ClimbRig>();
            rig.Setup(player, animator);
            rig._active = true;
            // Clears any crawl, exit ease or grace left from a previous climb.
            rig._mantleUntil = 0f;
            rig._exitOffsetLeft = 0f;
            rig._exitCapture = false;
            rig._exitGrace = 0f;
        }

        /// <summary>Turned off once the player stops climbing; the rig blends out first.</summary>
        public static void Release(Player player)
        {
            var rig = player != null ? player.GetComponent<ClimbRig>() : null;
            if (rig == null) return;
            // A climb over ends by itself in MantleFrame.
            if (rig._mantling) return;

            if (rig._active)
            {
                // At a top: keep the rig on for a short crawl onto it before letting go.
                if (rig._topCrawl > 0.2f || rig.HandsOnTop() ||
                    rig.TopAhead(out _))
                {
                    // The crawl starts from how far the body had crawled, so it does not jump.
                    // _topCrawl is zeroed because Crawl now comes from the timer.
                    rig._mantleStart = Time.time;
                    rig._crawlAtRelease = rig._topCrawl;
                    rig._topCrawl = 0f;
                    rig._mantleUntil = Time.time + MantleTime;
                    return;
                }
            }

            rig._active = false;
        }

        /// <summary>Whether the short crawl onto a top after the climb is running.</summary>
        private bool Mantling => _mantleUntil > 0f;

        /// <summary>How far the body is folded into a crawl onto a top, 0–1.</summary>
        private float Crawl()
        {
            var crawl = 0f;
            if (Mantling)
            {
                var t = Mathf.Clamp01((Time.time - _mantleStart) / MantleTime);
                // The crawl rises from its value at release to 1 over the first 15% of the time
                // (about 0.17 s of 1.1 s), then fades out from 40% to 95%. At 0.675 of the time
                // the fade is halfway.
                crawl = Mathf.Lerp(_crawlAtRelease, 1f, Mathf.SmoothStep(0f, 1f, t / 0.15f)) *
                        (1f - Mathf.SmoothStep(0f, 1f, (t - 0.4f) / 0.55f));
            }

            return Mathf.Max(_topCrawl, crawl);
        }

        /// <summary>Fold into a crawl as the hips come up level with a top ahead.</summary>
        private void UpdateTopCrawl(float dt)
        {
            var wanted = 0f;
            if (_active && !Mantling && _hips != null && TopAhead(out var hit))
            {
                var body = _player.transform;
                // Height of a standing hip above the top. The crawl starts at −5 cm and is full at
                // 45 cm; 20 cm gives 0.5.
                var above = Vector3.Dot(body.position + body.up * StandingHipHeight - hit.point, body.up);
                wanted = Mathf.SmoothStep(0f, 1f, (above - CrawlFrom) / (CrawlFull - CrawlFrom));
            }

            // Eases at 4 per second, taking 0.25 s from none to full.
            _topCrawl = Mathf.MoveTowards(_topCrawl, wanted, dt * 4f);
        }

        private const float MantleHandsOff = 0.86f;
        private const float MantleStandFrom = 0.86f;
        private const float MantleStandTime = 0.35f;
        private const float MantleBendFade = 0.25f;

        private bool _mantling;
        private float _mantleP;
        private Vector3 _edge;
        private Vector3 _inward;
        private Vector3 _mantleUp;
        private float _slope;

        /// <summary>The body's height when the climb over started, and the edge's height.</summary>
        private float _mantleStartY, _mantleTopY;

        private Vector3 _stepStart;
        private bool _stepSeen;
        private Vector3 _lastHips;

        /// <summary>One limb's step of the climb over a top: onto the top at a distance along it, or
        /// onto the face at a height below the edge.</summary>
        private struct MantleStep
        {
            public int Limb;

            /// <summary>This step's window in the climb over, 0–1.</summary>
            public float From, To;
            public bool OnTop;
            public float Along;
            public float Height;
        }

        // Hands onto the top first, then the feet onto the face, then the feet onto the top.
        private static readonly MantleStep[] MantleSteps =
        {
            new MantleStep { Limb = 0, From = 0.00f, To = 0.12f, OnTop = true,  Along =  0.35f },
            new MantleStep { Limb = 1, From = 0.06f, To = 0.18f, OnTop = true,  Along =  0.35f },
            new MantleStep { Limb = 2, From = 0.15f, To = 0.33f, Height = -0.75f },
            new MantleStep { Limb = 3, From = 0.33f, To = 0.48f, Height = -0.45f },
            new MantleStep { Limb = 2, From = 0.48f, To = 0.66f, OnTop = true,  Along =  0.04f },
            new MantleStep { Limb = 3, From = 0.70f, To = 0.84f, OnTop = true,  Along =  0.24f },
        };

        // The points of the climb over at which the hip and lean keys sit.
        private static readonly float[] HipKeyAt = { 0.00f, 0.40f, 0.65f, 0.80f, 0.88f };

        /// <summary>Where the hips are keyed to along the climb over: distance along the top from the
        /// edge, and height above it. The first key is replaced with where the hips started.</summary>
        private static readonly Vector2[] HipKey =
        {
            Vector2.zero, new Vector2(-0.25f, -0.10f), new Vector2(-0.05f, 0.25f),
            new Vector2(0.12f, 0.45f),
            new Vector2(0.20f, 0.55f),
        };

        /// <summary>
        /// Each rig has its own copy, since BeginMantle overwrites the first key.
        /// </summary>
        private readonly Vector2[] _hipKey = (Vector2[])HipKey.Clone();

        /// <summary>Forward lean of the hips keyed with the climb over (degrees).</summary>
        private static readonly float[] LeanKey = { 10f, 35f, 50f, 38f, 25f };
        private float _lean, _leanVelocity;

        /// <summary>How far the torso is bent forward toward the hands (degrees).</summary>
        private float _bend, _bendVelocity;

        /// <summary>Bend the torso forward over the hands when both hold a top.</summary>
        private void BendTorso(Vector3 up, Vector3 right, Vector3 wallNormal, float dt, float crawl)
        {
            var wanted = 0f;
            var strength = 0f;
            var heading = Vector3.zero;
            for (var i = 0; i < 2; i++)
            {
                if (!_limbs[i].Planted) continue;
                heading += _target[i] * _limbs[i].Weight;
                strength += _limbs[i].Weight;
            }

            if (_active && crawl <= 0f && strength > 0.1f && _hips != null && _spine.Length != 0 &&
                    HandsOnTop())
            {
                heading /= strength;

                // From the shoulders toward a point a little above and out from the hands.
                var anchor = (_limbs[0].Root.position + _limbs[1].Root.position) * 0.5f;
                var aim = heading + up * 0.3f + wallNormal * 0.15f;

                var toLimbs = Vector3.ProjectOnPlane(anchor - _hips.position, right);
                var toHands = Vector3.ProjectOnPlane(aim - _hips.position, right);
                // Angle about the side axis from the shoulders' direction to the aim, kept within
                // 0–70°.
                wanted = Mathf.Clamp(Vector3.SignedAngle(toLimbs, toHands, right), 0f, 70f);
            }

            if (dt > 0f)
                _bend = Mathf.SmoothDamp(_bend, wanted, ref _bendVelocity,
                    BendSmooth, 240f, dt);
            // Faded out as the crawl grows.
            ApplyBend(right, _bend * _weight * (1f - Mathf.Clamp01(crawl)));
        }

        private void ApplyBend(Vector3 right, float degrees)
        {
            if (degrees <= 0f || _spine.Length == 0) return;
            // Split evenly over the spine bones: 30° over three bones is 10° each.
            var per = Quaternion.AngleAxis(degrees / _spine.Length, right);
            foreach (var bone in _spine)
                bone.rotation = per * bone.rotation;
        }

        /// <summary>Record every bone under the hips and its rest position.</summary>
        private void CaptureSkeleton(bool fresh)
        {
            // keep the rest positions of bones already known
            Dictionary<Transform, Vector3> knownRest = null;
            if (!fresh && _posed != null)
                for (var i = 0; i < _posed.Length; i++)
                    if (_posed[i] != null) (knownRest ?? (knownRest = new Dictionary<Transform, Vector3>()))[_posed[i]] = _restPositions[i];

            // Inactive bones are included too.
            _posed = _hips.GetComponentsInChildren<Transform>(true);
            _animated = new Quaternion[_posed.Length];
            _animatedPositions = new Vector3[_posed.Length];
            _restPositions = new Vector3[_posed.Length];
            for (var i = 0; i < _posed.Length; i++)
                _restPositions[i] = knownRest != null && knownRest.TryGetValue(_posed[i], out var rest)
                    ? rest : _posed[i].localPosition;
            // The arrays were rebuilt, so the next restore records afresh instead of comparing
            // against old rotations.
            _output = null;
        }

        /// <summary>Re-find the skeleton if any bone it holds has gone.</summary>
        private void RefreshSkeleton()
        {
            for (var i = 0; i < _posed.Length; i++)
                if (_posed[i] == null)
                {
                    CaptureSkeleton(false);
                    return;
                }
        }

        /// <summary>Put every bone back to the pose the animation wrote. When the rotations are still
        /// the ones this rig left behind, the animator did not write this frame, and the recorded pose
        /// is restored; otherwise the new pose is recorded.</summary>
        private void RestoreAnimatedPose()
        {
            // If every bone still holds what RememberOutput kept, nothing has written since the
            // rig's last frame. The recorded animated pose is then put back so the rig does not
            // build on its own output; otherwise the fresh pose is recorded.
            var computed = _output != null;
            for (var i = 0; computed && i < _posed.Length; i++)
                if (_posed[i].localRotation != _output[i]) computed = false;

            for (var i = 0; i < _posed.Length; i++)
                if (computed)
                {
                    _posed[i].localRotation = _animated[i];
                    _posed[i].localPosition = _animatedPositions[i];
                }
                else
                {
                    _animated[i] = _posed[i].localRotation;
                    _animatedPositions[i] = _posed[i].localPosition;
                }

            if (computed) _hips.localPosition = _animatedHips;
            else _animatedHips = _hips.localPosition;

            _animatorWrote = !computed;
        }

        /// <summary>Hold each bone at its rest length, blended with the rig's weight. The hips keep
        /// their own position.</summary>
        private void HoldBoneLengths()
        {
            // The hips are left alone here; SteadyPose places them.
            if (_restPositions == null || _weight <= 0f) return;
            for (var i = 0; i < _posed.Length; i++)
                if (_posed[i] != _hips)
                    _posed[i].localPosition = Vector3.Lerp(_posed[i].localPosition,
                        _restPositions[i], _weight);
        }

        /// <summary>Keep this frame's rotations, to see next frame whether the animator wrote since.</summary>
        private void RememberOutput()
        {
            if (_output == null) _output = new Quaternion[_posed.Length];
            for (var i = 0; i < _posed.Length; i++) _output[i] = _posed[i].localRotation;
        }

        /// <summary>One line per frame: the body's spine, neck and hips, the rig's state, and each
        /// limb's grip and end in the body's frame.</summary>
        private void LogState(Transform body, float gap, float speed)
        {
            var text = new System.Text.StringBuilder();
            var spine = _hips != null && _chest != null
                ? body.InverseTransformDirection((_chest.position - _hips.position).normalized)
                : Vector3.zero;
            var neck = _chest != null && _head != null
                ? body.InverseTransformDirection((_head.position - _chest.position).normalized)
                : Vector3.zero;
            var rel = _hips != null ? body.InverseTransformPoint(_hips.position) : Vector3.zero;
            text.Append($"[ClimbRig] spine=({spine.x:F2},{spine.y:F2},{spine.z:F2}) " +
                        $"neck=({neck.x:F2},{neck.y:F2},{neck.z:F2}) " +
                        $"hips=({rel.x:F2},{rel.y:F2},{rel.z:F2}) " +
                        $"t={Time.time:F2} anim={(_animatorWrote ? 1 : 0)} clamp={_clampedMuscles}/{_clampMax:F2} " +
                        $"w={_weight:F2} crawl={Crawl():F2}" +
                        (Mantling ? " mantle" : "") +
                        (_mantling ? $" mantleP={_mantleP:F2}" : "") +
                        $" lean={_lean:F2} bend={_bend:F0} gap={gap:F2} speed={speed:F2}" +
                        $" sway=(side={_swaySide*100f:F1}cm twist={_swayTwist:F1} roll={_swayRoll:F1} chest={_swayChestTwist:F1}/{_swayChestRoll:F1})");
            for (var i = 0; i < _limbs.Length; i++)
            {
                var limb = _limbs[i];
                var grip = body.InverseTransformPoint(limb.Grip);
                var state = !limb.Planted ? "F" : limb.Moving ? "M" : "P";
                var end = body.InverseTransformPoint(limb.End.position);
                text.Append($" {limb.Name}:{state}{(_found[i] ? "+" : "-")} " +
                            $"err={Vector3.Distance(limb.End.position, _target[i]):F2} " +
                            $"reach={Reach(limb, _target[i]):F2} lw={limb.Weight:F1} " +
                            $"grip=({grip.x:F2},{grip.y:F2},{grip.z:F2}) " +
                            $"end=({end.x:F2},{end.y:F2},{end.z:F2})");
            }

            text.Append(DescribeBalance(body));
            text.Append(DescribeAnatomy(body));
            text.Append(" rejected=");
            // One group per limb, in rule order.
            for (var i = 0; i < 4; i++)
                text.Append(_rejected[i, 0] + "/" + _rejected[i, 1] + "/" + _rejected[i, 2] +
                            "/" + _rejected[i, 3] + "/" + _rejected[i, 4] + " ");

            Log.LogInfo(text.ToString());
        }

        /// <summary>Where each limb's middle joint is relative to the body, and which body muscles are
        /// past their range.</summary>
        private string DescribeAnatomy(Transform body)
        {
            var text = new System.Text.StringBuilder(" joints=");
            foreach (var limb in _limbs)
            {
                var mid = body.InverseTransformPoint(limb.Mid.position);
                text.Append($"({mid.x:F2},{mid.y:F2},{mid.z:F2})");
            }

            if (_animator == null || _animator.avatar == null) return text.ToString();
            if (_poseHandler == null)
                _poseHandler = new HumanPoseHandler(_animator.avatar, _animator.transform);
            _poseHandler.GetHumanPose(ref _pose);

            text.Append(" over=");
            for (var i = 0; i < _pose.muscles.Length; i++)
            {
                var value = _pose.muscles[i];
                var bone = HumanTrait.BoneFromMuscle(i);
                // Fingers and thumbs are left out, and only values past 1.05 are reported.
                if (bone >= (int)HumanBodyBones.LeftThumbProximal && bone != (int)HumanBodyBones.UpperChest) continue;
                if (Mathf.Abs(value) <= 1.05f) continue;
                text.Append($"{HumanTrait.MuscleName[i].Replace(" ", "")}:{value:F2};");
            }

            return text.ToString();
        }

        /// <summary>One hand or foot and its state.</summary>
        private class Limb
        {
            public string Name;
            public bool IsArm;
            public float Side;
            public Transform Root, Mid, End;
            public float UpperLength, LowerLength;

            public bool Planted;
            public Vector3 Grip, GripNormal;

            public bool Moving;
            public Vector3 From, To, ToNormal;
            public float MoveT, MoveDuration, Lift, SwingTime;

            public Vector3 Normal;
            public Vector3 Bend;
            public float Palm;
            public float Weight;
            public Vector3 FreeLocal;
            public bool StandInit;
            /// <summary>Has held a grip since the climb started.</summary>
            public bool Held;
            public Vector3 Shown;

            public Transform Index, Middle, Little;

            /// <summary>Debug ball, only ever created when markers are on.</summary>
            public Transform Marker;
        }

        private readonly Limb[] _limbs = new Limb[4];
        private readonly bool[] _found = new bool[4];
        private readonly bool[] _deferred = new bool[4];

        private readonly Vector3[] _desired = new Vector3[4];
        private readonly Vector3[] _desiredNormal = new Vector3[4];
        /// <summary>Each limb's target point and surface normal this frame.</summary>
        private readonly Vector3[] _target = new Vector3[4];
        private readonly Vector3[] _targetNormal = new Vector3[4];
        private readonly Vector3[] _standSpot = new Vector3[4];

        private const float GapSpread = 0.1f;
        private const float LeanSmooth = 0.12f;

        private const float BlendInTime = 0.15f;
        private const float BlendOutTime = 0.3f;
        private const float HipsGap = 0.3f;
        private const float HeadGap = 0.22f;
        private const float LeanBack = 8f;
        private const float MaxLean = 0.45f;

        private Player _player;
        private Animator _animator;
        private Rigidbody _body;
        private Transform _visual;
        private Vector3 _visualRest;
        private bool _active;
        private bool _ok;
        private Transform[] _spine;
        private Transform _hips;
        private Transform _chest;
        private Transform _head;
        private Transform _leftThigh;
        private Transform _rightThigh;
        private Vector3 _lastPosition;
        private Vector3 _velocity;
        private static bool _clipsDumped;
        private Transform[] _posed;
        private Quaternion[] _animated;
        private Quaternion[] _output;

        private const float MantleTime = 1.1f;
        private const float CrawlPitch = 80f;
        private const float CrawlHipHeight = 0.45f;
        private float _mantleStart;
        private float _mantleUntil;
        private float _topCrawl;
        private float _crawlAtRelease;
        private float _startHeight;
        private const float StandingHipHeight = 0.95f;
        private const float CrawlFrom = -0.05f;
        private const float CrawlFull = 0.45f;
        private float _crawlLower;
        private const float BendSmooth = 0.15f;
        private const float SteadyTime = 2f;
        private const float SteadySettleTime = 0.2f;
        private float _steadyAge;
        private Vector3 _steadyHips;
        private Vector3 _animatedHips;
        private Vector3[] _animatedPositions;
        private Vector3[] _restPositions;
        private Transform[] _torso;
        private Quaternion[] _torsoHeld;
        private bool _steadyInit;
        private bool _animatorWrote;
        private const float ExitBlend = 0.35f;
        private Vector3 _exitHipsOffset;
        private float _exitOffsetLeft;
        private bool _exitCapture;
        private const float ExitGrace = 0.6f;
        private float _exitGrace;
        public static int TraceFrames;
        private Vector3 _preClampFoot;
        private Vector3 _preClampKnee;
        private HumanPoseHandler _poseHandler;
        private HumanPose _pose;
        private LineRenderer[] _bones;
        private Transform _cogMarker;

        private float _blend, _weight;
        private static readonly List<ClimbRig> Rigs = new List<ClimbRig>();

        private static readonly int SurfaceMask =
            LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        private static readonly float[] TopProbes = { 0.7f, 0.95f, 1.2f };
        private static readonly float[] GapHeights = { 1.3f, 0.9f, 0.5f };

        private void OnEnable()
        {
            Rigs.Add(this);
        }

        private void OnDestroy()
        {
            Rigs.Remove(this);
            if (_visual != null) _visual.localPosition = _visualRest;
            foreach (var limb in _limbs)
                if (limb?.Marker != null)
                {
                    // A material made with new Material is not freed with its object, so each one
                    // is destroyed here.
                    Destroy(limb.Marker.GetComponent<Renderer>().sharedMaterial);
                    Destroy(limb.Marker.gameObject);
                }
            if (_bones != null)
                foreach (var line in _bones)
                    if (line != null)
                    {
                        Destroy(line.sharedMaterial);
                        Destroy(line.gameObject);
                    }
            if (_cogMarker != null)
            {
                Destroy(_cogMarker.GetComponent<Renderer>().sharedMaterial);
                Destroy(_cogMarker.gameObject);
            }
            _limitHandler?.Dispose();
            _poseHandler?.Dispose();
        }

        private void Setup(Player player, Animator animator)
        {
            _player = player;
            _animator = animator;
            _body = player.GetComponent<Rigidbody>();

            // Remember the visual transform's rest position once.
            if (_visual == null)
            {
                _visual = animator != null ? animator.transform : null;
                _visualRest = _visual != null ? _visual.localPosition : Vector3.zero;
            }

            // On a non-human rig nothing is set up, and Update destroys the component once it is
            // not active.
            _ok = animator != null && animator.isHuman;
            if (!_ok) return;

            if (SkinOffscreen != null && SkinOffscreen.Value)
                foreach (var renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    renderer.updateWhenOffscreen = true;

            _hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            _chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                     animator.GetBoneTransform(HumanBodyBones.Chest);
            _head = animator.GetBoneTransform(HumanBodyBones.Head);
            _leftThigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            _rightThigh = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            _spine = Array.FindAll(new[]
            {
                animator.GetBoneTransform(HumanBodyBones.Spine),
                animator.GetBoneTransform(HumanBodyBones.Chest),
                animator.GetBoneTransform(HumanBodyBones.UpperChest),
            }, t => t != null);

            // Limbs from a previous setup are reused, so their state carries over.
            _limbs[0] = MakeLimb("LeftHand", true, -1f, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand);
            _limbs[1] = MakeLimb("RightHand", true, 1f, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand);
            _limbs[2] = MakeLimb("LeftFoot", false, -1f, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot);
            _limbs[3] = MakeLimb("RightFoot", false, 1f, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);

            _limbs[0].Index = animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
            _limbs[0].Middle = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
            _limbs[0].Little = animator.GetBoneTransform(HumanBodyBones.LeftLittleProximal);
            _limbs[1].Index = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            _limbs[1].Middle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            _limbs[1].Little = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);

            foreach (var limb in _limbs)
                if (limb.Root == null || limb.Mid == null || limb.End == null) _ok = false;
            if (!_ok) return;

            CaptureSkeleton(fresh: true);

            var torso = new List<Transform>(_spine) { animator.GetBoneTransform(HumanBodyBones.Neck), animator.GetBoneTransform(HumanBodyBones.Head) };
            _torso = torso.FindAll(t => t != null).ToArray();
            _torsoHeld = new Quaternion[_torso.Length];
            _steadyInit = false;

            // The clips are dumped only once, shared across all rigs.
            if (LogRig != null && LogRig.Value && !_clipsDumped)
            {
                _clipsDumped = true;
                ClimbAnimationController.DumpClips(player, 48);
            }

            SetupBalance(animator);

            // Only a fully blended-out rig resets its limbs, so attaching again during a blend-out
            // keeps the grips.
            if (_weight <= 0f)
            {
                foreach (var limb in _limbs)
                {
                    limb.Planted = false;
                    limb.Moving = false;
                    limb.Weight = 0f;
                    limb.FreeLocal = player.transform.InverseTransformPoint(limb.End.position);
                    limb.Held = false;
                    limb.Shown = limb.End.position;
                    limb.Normal = -player.transform.forward;
                    limb.Bend = Vector3.zero;
                    limb.Palm = 0f;
                }

                _leanVelocity = _bendVelocity = 0f;
                _lastPosition = player.transform.position;
                _velocity = Vector3.zero;
                _topCrawl = 0f;
                ResetGait();
                ResetSway();
                _startHeight = player.transform.position.y;
            }
        }

        private Limb MakeLimb(string name, bool arm, float side, HumanBodyBones root,
            HumanBodyBones mid, HumanBodyBones end)
        {
            // The same Limb object is reused by name.
            var limb = Array.Find(_limbs, l => l != null && l.Name == name) ?? new Limb { Name = name };
            limb.IsArm = arm;
            limb.Side = side;
            limb.Root = _animator.GetBoneTransform(root);
            limb.Mid = _animator.GetBoneTransform(mid);
            limb.End = _animator.GetBoneTransform(end);
            if (limb.Root != null && limb.Mid != null && limb.End != null)
            {
                // Bone lengths are taken from the pose at setup.
                limb.UpperLength = Vector3.Distance(limb.Root.position, limb.Mid.position);
                limb.LowerLength = Vector3.Distance(limb.Mid.position, limb.End.position);
            }

            return limb;
        }

        private void Update()
        {
            if (!_ok || _player == null)
            {
                // Keep it while it is still blending back out.
                if (!_active) Destroy(this);
                return;
            }

            // Nothing to do once the rig is off and fully blended out.
            if (!_active && _weight <= 0f) return;

            // Order matters here. The skeleton is re-found first so the arrays match the bones,
            // the animated pose is put back before anything writes to it, and bone lengths are
            // held on that pose.
            RefreshSkeleton();
            RestoreAnimatedPose();
            HoldBoneLengths();

            var dt = Time.deltaTime;
            // Once the post-release crawl has run its time, the rig blends out and the feet keep
            // the stand spots they found, facing the body's up.
            if (Mantling && Time.time >= _mantleUntil)
            {
                _mantleUntil = 0f;
                _active = false;
                for (var i = 2; i < 4; i++)
                    if (_limbs[i].StandInit)
                    {
                        _limbs[i].Grip = _standSpot[i];
                        _limbs[i].GripNormal = _player.transform.up;
                        _limbs[i].Moving = false;
                        _limbs[i].Planted = true;
                    }
            }

            // The rig blends in over 0.15 s and out over 0.3 s; SmoothStep eases both ends.
            _blend = Mathf.MoveTowards(_blend, _active ? 1f : 0f, dt / (_active ? BlendInTime : BlendOutTime));
            _weight = Mathf.SmoothStep(0f, 1f, _blend);
            if (_weight <= 0f && !_active)
            {
                foreach (var limb in _limbs)
                {
                    limb.Planted = false;
                    limb.Moving = false;
                    limb.Weight = 0f;
                }

                ShowMarkers(false);
                ShowSkeleton(false);
                _output = null;
                _lean = _leanVelocity = 0f;
                _steadyInit = false;
                if (_visual != null) _visual.localPosition = _visualRest;
                return;
            }

            var body = _player.transform;
            var wallNormal = -body.forward;
            var up = body.up;
            var right = body.right;

            SteadyPose(dt);
            AlignTorso(body);

            // At an edge, climb over it.
            var state = ClimbingState.GetOrCreate(_player);
            if (!_mantling && _active && state.atEdge) BeginMantle(body);
            if (_mantling && state.isClimbing && !state.atEdge)
            {
                // Back on a wall before the climb over finished: hand back to climbing, every limb
                // holding where it is shown.
                _mantling = false;
                var crawling = Crawl();
                foreach (var limb in _limbs)
                {
                    limb.Held = true;
                    limb.Planted = true;
                    if (limb.Moving)
                    {
                        limb.From = limb.Grip = limb.Shown;
                        limb.GripNormal = limb.Normal.sqrMagnitude > 0.5f ? limb.Normal : limb.ToNormal;
                        limb.MoveT = 0f;
                        limb.MoveDuration = 0.25f;
                    }
                    else
                    {
                        limb.Grip = limb.Shown;
                        // Outside a swing, a hand's grip takes an up-facing normal, and a foot's
                        // takes the wall's unless crawling.
                        limb.GripNormal = limb.IsArm || crawling > 0.3f ? up : wallNormal;
                    }
                }

                // Ease the hips from where the climb over had them.
                _exitGrace = ExitGrace;
                // _lastHips is zero until a frame has recorded it, so zero means there is nothing
                // to ease from.
                _exitCapture = _lastHips != Vector3.zero;
            }

            if (_mantling)
            {
                SwayWithLimbs(body, up, right, dt, 0f);
                MantleFrame(body, dt);
                ClampToAnatomy();
                foreach (var limb in _limbs) limb.Shown = limb.End.position;
                _lastHips = _hips.position;
                _lastPosition = body.position;
                // Velocity is held at zero while climbing over, so the next wall frame's
                // acceleration and gait lead start from rest.
                _velocity = Vector3.zero;

                RememberOutput();
                var showMarkers = ShowTargets != null && ShowTargets.Value;
                ShowMarkers(showMarkers);
                ShowSkeleton(showMarkers);
                if (LogRig != null && LogRig.Value && Log != null)
                    LogState(body, 0f, _velocity.magnitude);
                return;
            }

            // Lean the body toward the wall until the hips and head are close to it.
            var gap = SurfaceGap(body, wallNormal, up);
            var wanted = 0f;
            if (_active && _hips != null)
            {
                var near = GapNear(_hips.position, wallNormal, up, right);
                var nearHead = _head != null ? GapNear(_head.position, wallNormal, up, right)
                    : float.MaxValue;
                // GapNear is float.MaxValue when nothing is in front, which gives no lean.
                // Otherwise the remaining gap is added to the current lean: lean 0.1 with the hips
                // 0.5 m off gives 0.1 + 0.2 = 0.3 m, under the 0.45 m cap.
                wanted = near > 1.05f
                    ? 0f
                    : Mathf.Clamp(_lean + Mathf.Min(near - HipsGap, nearHead - HeadGap), 0f, MaxLean);
            }

            if (dt > 0f)
                _lean = Mathf.SmoothDamp(_lean, wanted, ref _leanVelocity,
                    LeanSmooth, 1.5f, dt);
            if (_visual != null)
                _visual.localPosition = _visualRest +
                                        body.InverseTransformDirection(-wallNormal) * (_lean * _weight);

            UpdateTopCrawl(dt);
            var crawl = Crawl();
            if (crawl > 0f)
                CrawlPose(body, up, right, crawl, dt);
            else
                _crawlLower = 0f;

            BendTorso(up, right, wallNormal, dt, crawl);
            SwayWithLimbs(body, up, right, dt, crawl);

            var moved = body.position - _lastPosition;
            if (dt > 0f)
            {
                var sampled = moved / dt;
                // Samples above 10 m/s are dropped. The rest are smoothed with a time constant of
                // about 0.125 s.
                if (sampled.sqrMagnitude < 10f * 10f)
                    _velocity = Vector3.Lerp(_velocity, sampled, 1f - Mathf.Exp(-8f * dt));
            }

            _lastPosition = body.position;
            var speed = _velocity.magnitude;

            var before = _phase;
            // A jump of 1 m or more in one frame does not drive the cycle.
            var step = _active && moved.sqrMagnitude < 1f ? AdvanceGait(moved, up, right, crawl) : 0f;

            if (_exitGrace > 0f) _exitGrace = Mathf.Max(_exitGrace - dt, 0f);

            for (var i = 0; i < _limbs.Length; i++)
            {
                var limb = _limbs[i];

                if (limb.Moving)
                {
                    // Whichever is faster counts: the cycle's progress through the swing's window,
                    // or time over SwingTime (at least 0.2 s). This way a swing still lands if the
                    // climber stops.
                    limb.MoveT += Mathf.Max(Mathf.Abs(step) / limb.MoveDuration,
                        dt / Mathf.Max(limb.SwingTime, ShortSwingTime));
                    if (limb.MoveT >= 1f)
                    {
                        limb.Moving = false;
                        limb.Grip = limb.To;
                        limb.GripNormal = limb.ToNormal;
                    }
                }

                // A limb's swing waits while its pair is moving.
                var shouldSwing = _active && !limb.Moving && (SwingDue(i, before, step) || _deferred[i]);
                // SwingDue measures the phase from before forward to the window start, across the
                // wrap. With before 0.95, step 0.1 and start 0.00 it gives 0.05 < 0.1, so the
                // swing is due. A due swing whose pair is still moving is kept in _deferred and
                // taken on a later frame.
                if (shouldSwing && _limbs[i ^ 1].Moving)
                {
                    _deferred[i] = true;
                    shouldSwing = false;
                }

                // Crawling onto a top: the hands let go.
                var crossing = Mantling && crawl < 0.7f;
                if (crossing && limb.IsArm && limb.Planted && !limb.Moving)
                {
                    limb.Planted = false;
                    limb.FreeLocal = body.InverseTransformPoint(limb.Shown);
                }

                // These branches are in priority order: a due swing, then the exit grace, then
                // immediate release, then a regrip. Each limb takes at most one branch per frame.
                if (!_active || crossing)
                {
                    // nothing new to grip
                }
                else if (shouldSwing)
                {
                    // _deferred is cleared only once the swing actually begins.
                    _deferred[i] = false;
                    BeginSwing(i, body, up, right, wallNormal, speed, ReachPoint(i, _moveDir), WindowLength(i));
                }
                else if (_exitGrace > 0f && limb.IsArm && limb.Planted && !limb.Moving &&
                         Vector3.Dot(limb.GripNormal, up) > 0.5f && Reach(limb, limb.Grip) <= 2.1f)
                {
                    // an arm holding a top keeps its grip while the exit eases in
                }
                else if (limb.Planted && !limb.Moving &&
                         (Reach(limb, limb.Grip) > MaxHold || OutOfZone(i, LetGoOutOfZone)))
                {
                    // A grip far out of reach or out of its zone is let go at once.
                    limb.Planted = false;
                    // Letting go starts from where the limb was last shown, so the limb does not
                    // jump. With the extra slack, a hand must be 0.2 m and a foot 0.13 m out of
                    // its zone.
                    limb.FreeLocal = body.InverseTransformPoint(limb.Shown);
                }
                else if (!limb.Planted ||
                         (!limb.Moving && Reach(limb, limb.Grip) >
                          ((limb.IsArm && Vector3.Dot(limb.GripNormal, up) > 0.5f) ? LedgeReach : 1.05f) +
                          0.1f) ||
                         // a grip the climb has left behind
                         (!limb.Moving && Trailing(i, body, up, right) > Sweep(i, _moveDir) * 1.6f) ||
                         OutOfZone(i))
                {
                    // Look for a new grip unless the pair is about to move.
                    if (!SwingsSoon(i ^ 1, 0.12f))
                    {
                        // Until a limb has held once it goes to FirstGrip; after that it goes
                        // where the phase puts it. A regrip fires beyond 1.15 limb lengths (1.5
                        // for a hand on a top), or when the grip trails its reach centre by 1.6
                        // times the sweep: 0.44 m for a hand climbing straight up. The 0.25 window
                        // ends the swing after a quarter cycle of climbing or its SwingTime,
                        // whichever comes first.
                        var home = limb.Held ? StanceSpot(i) : FirstGrip[i];
                        BeginSwing(i, body, up, right, wallNormal, speed, home, 0.25f);
                        // BeginSwing leaves a limb unchanged when it finds no grip, so a grip that
                        // should be left is dropped here.
                        if (limb.Planted && !limb.Moving)
                        {
                            limb.Planted = false;
                            limb.FreeLocal = body.InverseTransformPoint(limb.Shown);
                        }
                    }
                }

                _found[i] = limb.Planted;
                limb.Held |= limb.Planted && !limb.Moving;

                // A free limb hangs where it would grip, or below its root.
                if (!limb.Planted)
                {
                    Vector3 local;
                    if (_active && !Mantling && crawl < 0.3f)
                    {
                        var home = limb.Held ? StanceSpot(i) : FirstGrip[i];
                        // A free limb stands off the wall by the measured gap less 8 cm, kept
                        // within 0.30–0.75 m (at most 0.45 m for a foot). With nothing in front
                        // the gap is float.MaxValue, which gives 0.75.
                        var squeeze = Mathf.Clamp(gap - 0.08f, 0.30f, 0.75f);
                        local = new Vector3(home.x, home.y, limb.IsArm ? squeeze : Mathf.Min(squeeze, 0.45f));
                    }
                    else
                    {
                        local = body.InverseTransformPoint(
                            limb.Root.position +
                            (limb.IsArm
                                ? -up * 0.5f + wallNormal * 0.05f + right * (limb.Side * 0.08f)
                                : -up * 0.8f + right * (limb.Side * 0.05f)));
                    }

                    limb.FreeLocal = Vector3.Lerp(limb.FreeLocal, local,
                        Mathf.Clamp01(dt * 10f));
                }

                // A limb's own weight eases up to 1 over 0.2 s.
                limb.Weight = Mathf.MoveTowards(limb.Weight, 1f, dt * 5f);
            }

            for (var i = 0; i < _limbs.Length; i++)
            {
                var limb = _limbs[i];
                _target[i] = limb.Planted ? limb.Grip : body.TransformPoint(limb.FreeLocal);
                _targetNormal[i] = limb.Planted ? limb.GripNormal : FreeNormal(limb, wallNormal, dt);

                if (limb.Moving)
                {
                    var t = Mathf.SmoothStep(0f, 1f, limb.MoveT);
                    // The limb arcs off the surface along the blended normal and is highest, by
                    // Lift, at t = 0.5, where sin(πt) = 1.
                    _target[i] = Vector3.Lerp(limb.From, limb.To, t) +
                                 Vector3.Lerp(limb.GripNormal, limb.ToNormal, t) * (limb.Lift * Mathf.Sin(Mathf.PI * t));
                    _targetNormal[i] = Vector3.Slerp(limb.GripNormal, limb.ToNormal, t);
                }
            }

            // Crawling onto a top: the feet stand on what is below them.
            if (Mantling)
            {
                var crawlLocked = 1f - crawl;
                for (var i = 2; i < 4; i++)
                {
                    var limb = _limbs[i];
                    if (!Physics.Raycast(limb.Root.position + right * (limb.Side * 0.04f) + up * 0.3f,
                            -up, out var around, 2.5f, SurfaceMask, QueryTriggerInteraction.Ignore) ||
                        around.collider.attachedRigidbody == _body) continue;

                    // Once known, the stand spot follows the ground below the hip at rate 12 per
                    // second, so the feet do not jump with each ray hit.
                    _standSpot[i] = limb.StandInit
                        ? Vector3.Lerp(_standSpot[i], around.point, Mathf.Clamp01(dt * 12f))
                        : around.point;
                    limb.StandInit = true;
                    // At crawl 0 the feet stand on the spot below them; as the crawl grows they
                    // follow the climbing target again.
                    _target[i] = Vector3.Lerp(_target[i], _standSpot[i], crawlLocked);
                    _targetNormal[i] = Vector3.Slerp(_targetNormal[i], up, crawlLocked);
                }
            }
            else
                _limbs[2].StandInit = _limbs[3].StandInit = false;

            SolveBalance(body, up, right, dt, crawl);

            if (_exitCapture && _hips != null)
            {
                _exitCapture = false;
                // The offset is kept in the body's frame, so it follows the body while it eases
                // out over 0.35 s.
                _exitHipsOffset = body.InverseTransformVector(_lastHips - _hips.position);
                _exitOffsetLeft = ExitBlend;
            }

            // Ease the hips from where the climb over left them.
            if (_exitOffsetLeft > 0f && _hips != null)
            {
                _exitOffsetLeft = Mathf.Max(_exitOffsetLeft - dt, 0f);
                // SmoothStep of the time left gives the full offset at the start and none at the
                // end.
                _hips.position += body.TransformVector(_exitHipsOffset) *
                                  Mathf.SmoothStep(0f, 1f, _exitOffsetLeft / ExitBlend);
            }

            for (var i = 0; i < _limbs.Length; i++)
            {
                var limb = _limbs[i];
                var n = _targetNormal[i];
                var amount = _weight * limb.Weight;
                if (amount <= 0f) continue;

                // The hand or foot is held off the surface by its thickness.
                var surface = _target[i] + n * (limb.IsArm ? 0.04f : 0.06f);

                // The elbow points down, out to its side and away from the wall.
                var pole = limb.IsArm
                    ? -up * 0.7f + right * limb.Side * 0.6f + wallNormal * 0.2f
                    : LegPole(limb, _target[i], n, up, right, wallNormal, crawl);

                SolveTwoBone(limb, surface, pole, amount);
                limb.Shown = limb.End.position;
                limb.Normal = n;
                if (limb.IsArm) OrientHand(limb, n, up, amount * PalmOn(limb, dt));
            }

            // Foot and knee positions before the clamp, kept only for the trace below.
            _preClampFoot = _limbs[3].End.position;
            _preClampKnee = _limbs[3].Mid.position;
            ClampToAnatomy();
            // Shown is read after the clamp, since the clamp can move the ends.
            for (var i = 0; i < _limbs.Length; i++)
                _limbs[i].Shown = _limbs[i].End.position;

            if (TraceFrames > 0 && Log != null)
            {
                TraceFrames--;
                var limb = _limbs[3];
                var root = limb.Root.position;
                var target = _target[3];
                var hips = _hips.position;
                var visual = _visual != null ? _visual.position : Vector3.zero;
                Log.LogInfo($"[rigtrace] f={Time.frameCount} dt={dt:F4} anim={(_animatorWrote ? 1 : 0)} clamp={_clampedMuscles}/{_clampMax:F3} " +
                    $"body=({body.position.x:F4},{body.position.y:F4},{body.position.z:F4}) vis=({visual.x:F4},{visual.y:F4},{visual.z:F4}) hips=({hips.x:F4},{hips.y:F4},{hips.z:F4}) hipsRot=({_hips.rotation.eulerAngles.x:F2},{_hips.rotation.eulerAngles.y:F2},{_hips.rotation.eulerAngles.z:F2}) thigh=({root.x:F4},{root.y:F4},{root.z:F4}) target=({target.x:F4},{target.y:F4},{target.z:F4}) " +
                    $"kneePre=({_preClampKnee.x:F4},{_preClampKnee.y:F4},{_preClampKnee.z:F4}) footPre=({_preClampFoot.x:F4},{_preClampFoot.y:F4},{_preClampFoot.z:F4}) footPost=({limb.End.position.x:F4},{limb.End.position.y:F4},{limb.End.position.z:F4}) " +
                    $"upper={Vector3.Distance(limb.Root.position, limb.Mid.position):F4} lower={Vector3.Distance(limb.Mid.position, limb.End.position):F4} " +
                    $"thighLocal=({limb.Root.localPosition.x:F4},{limb.Root.localPosition.y:F4},{limb.Root.localPosition.z:F4}) kneeLocal=({limb.Mid.localPosition.x:F4},{limb.Mid.localPosition.y:F4},{limb.Mid.localPosition.z:F4}) footLocal=({limb.End.localPosition.x:F4},{limb.End.localPosition.y:F4},{limb.End.localPosition.z:F4}) over={_clampNames}");
            }

            _lastHips = _hips.position;
            // Last write of the frame. What is kept here is what RestoreAnimatedPose compares
            // against next frame.
            RememberOutput();
            var show = ShowTargets != null && ShowTargets.Value;
            ShowMarkers(show);
            ShowSkeleton(show);
            if (LogRig != null && LogRig.Value && Log != null) LogState(body, gap, speed);
        }

        /// <summary>Where a knee points: into the wall and out to its side while climbing, and toward
        /// the top while crawling onto it.</summary>
        private Vector3 LegPole(Limb limb, Vector3 foot, Vector3 normal, Vector3 up,
            Vector3 right, Vector3 wallNormal, float crawl)
        {
            var beside = right * (limb.Side * 0.2f);
            var climbing = -wallNormal * 0.7f + right * limb.Side * 0.4f + up * 0.2f;
            if (crawl <= 0f) return climbing;

            if (Mantling && !_active)
                return -wallNormal + beside;

            Vector3 footing;
            if (Vector3.Dot(normal, up) > 0.5f)
            {
                // A foot on the top: the knee leads forward and up until the foot is past the hip,
                // then points down.
                var over = Vector3.Dot(foot - limb.Root.position, wallNormal);
                var rising = -up + beside;
                var lifted = -wallNormal * 0.7f + up * 0.7f + beside;
                // The knee turns from lifted to down as over goes from −0.05 to 0.2 m.
                footing = Vector3.Lerp(lifted, rising, Mathf.Clamp01((over + 0.05f) / 0.25f));
            }
            else
                footing = -up * 0.6f - wallNormal * 0.4f + beside;

            // After release, the crawl pose blends from the knee pointing into the wall.
            if (Mantling) footing = Vector3.Slerp(-wallNormal + beside, footing, crawl);
            return Vector3.Slerp(climbing, footing, crawl);
        }

        /// <summary>Pitch the hips forward and lower the body toward the top while crawling onto it.</summary>
        private void CrawlPose(Transform body, Vector3 up, Vector3 right, float crawl, float dt)
        {
            if (_hips == null) return;
            var above = TopAhead(out var hit) ||
                        Physics.Raycast(_hips.position + up * 0.5f, -up,
                            out hit, 3f, SurfaceMask, QueryTriggerInteraction.Ignore);
            var lean = above ? Vector3.Angle(hit.normal, up) : 0f;
            // Pitch is 80° less the top's slope, at least 20°, times the crawl: a flat top gives
            // 80° at full crawl.
            _hips.rotation = Quaternion.AngleAxis(
                Mathf.Max(CrawlPitch - lean, 20f) * crawl, right) * _hips.rotation;
            if (_visual == null) return;
            // Lowers until the hips are 0.45 m above the top, by at most 1 m, easing at 1.5 m/s.
            // With nothing below, the last amount is held.
            var lower = above
                ? Mathf.Clamp(Vector3.Dot(_hips.position - hit.point, up) - CrawlHipHeight, 0f, 1f) * crawl
                : _crawlLower;
            _crawlLower = Mathf.MoveTowards(_crawlLower, lower, dt * 1.5f);
            _visual.position -= up * _crawlLower;
        }

        /// <summary>Square the hips with the body from the line between the thighs, and the spine,
        /// leaned back a little, from the line between the shoulders.</summary>
        private void AlignTorso(Transform body)
        {
            if (_hips == null || _chest == null || _head == null || _leftThigh == null ||
                _rightThigh == null || _spine.Length == 0) return;

            // Frame builds the rotation whose right and up match the given axes. Applying body ×
            // inverse(frame) turns the measured hips onto the body's rotation, blended by weight.
            var legs = Frame(_rightThigh.position - _leftThigh.position, _chest.position - _hips.position);
            _hips.rotation = Quaternion.Slerp(Quaternion.identity, body.rotation * Quaternion.Inverse(legs), _weight) *
                             _hips.rotation;

            // The shoulders are squared 8° back from the body's rotation.
            var leaned = Quaternion.AngleAxis(-LeanBack, body.right) * body.rotation;
            var shoulders = Frame(_limbs[1].Root.position - _limbs[0].Root.position,
                _chest.position - _spine[0].position);
            _spine[0].rotation = Quaternion.Slerp(Quaternion.identity, leaned * Quaternion.Inverse(shoulders), _weight) *
                                 _spine[0].rotation;
        }

        /// <summary>Smooth the hips' position and the torso's rotations over time, so the climb clip's
        /// bobbing is steadied.</summary>
        private void SteadyPose(float dt)
        {
            if (_hips == null || _torso == null) return;

            _steadyAge += dt;
            // The smoothing time grows from 0.2 s to 2 s over the first second, so the pose
            // settles quickly and then holds steady.
            var rate = Mathf.Clamp01(dt / Mathf.Lerp(SteadySettleTime, SteadyTime, Mathf.Clamp01(_steadyAge)));
            var animated = _animatedHips;
            if (!_steadyInit)
            {
                _steadyInit = true;
                _steadyAge = 0f;
                _steadyHips = animated;
                for (var i = 0; i < _torso.Length; i++) _torsoHeld[i] = _torso[i].localRotation;
            }

            _steadyHips = Vector3.Lerp(_steadyHips, animated, rate);
            _hips.localPosition = Vector3.Lerp(animated, _steadyHips, _weight);
            for (var i = 0; i < _torso.Length; i++)
            {
                _torsoHeld[i] = Quaternion.Slerp(_torsoHeld[i], _torso[i].localRotation, rate);
                _torso[i].localRotation = Quaternion.Slerp(_torso[i].localRotation, _torsoHeld[i], _weight);
            }
        }

        private static Quaternion Frame(Vector3 right, Vector3 up)
        {
            var forward = Vector3.Cross(right, up);
            // Parallel axes give no frame; identity leaves the bone as it is.
            return forward.sqrMagnitude < 1e-06f ? Quaternion.identity : Quaternion.LookRotation(forward, up);
        }

        /// <summary>Distance from a point to the wall in front of it.</summary>
        private float GapAlong(Vector3 point, Vector3 wallNormal)
        {
            // Starts 0.5 m back out from the point, so a point touching or inside the wall still
            // measures, though the result may then be negative. Gives float.MaxValue when nothing
            // is within 1.5 m in front.
            if (!Physics.Raycast(point + wallNormal * 0.5f, -wallNormal, out var hit, 2f, SurfaceMask,
                    QueryTriggerInteraction.Ignore) ||
                hit.collider.attachedRigidbody == _body)
                return float.MaxValue;
            return hit.distance - 0.5f;
        }

        /// <summary>The smallest distance to the wall at a point and around it.</summary>
        private float GapNear(Vector3 point, Vector3 wallNormal, Vector3 up, Vector3 right)
        {
            // Five probes 0.1 m apart; the nearest one wins.
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                        GapAlong(point, wallNormal),
                        GapAlong(point + right * GapSpread, wallNormal)),
                    GapAlong(point - right * GapSpread, wallNormal)),
                GapAlong(point + up * GapSpread, wallNormal)),
                GapAlong(point - up * GapSpread, wallNormal));
        }

        /// <summary>Whether there is a top surface ahead of and above the body, higher than where the
        /// climb started.</summary>
        private bool TopAhead(out RaycastHit hit)
        {
            var body = _player.transform;

            foreach (var probe in TopProbes)
            {
                var from = body.position + body.up * 2.2f + body.forward * probe;
                // A probe start inside a solid is skipped, since a ray cast from inside a collider
                // does not hit it. A hit must face up in both the body's frame and the world, lie
                // no more than 0.4 m below the body's root, and be 0.5 m above where the climb
                // started.
                if (!Physics.CheckSphere(from, 0.05f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                    Physics.Raycast(from, -body.up, out hit, 2.6f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                    hit.collider.attachedRigidbody != _body &&
                    Vector3.Dot(hit.normal, body.up) > 0.5f &&
                    Vector3.Dot(hit.normal, Vector3.up) > 0.6f &&
                    Vector3.Dot(hit.point - body.position, body.up) > -0.4f &&
                    hit.point.y > _startHeight + 0.5f)
                        return true;
            }

            hit = default;
            return false;
        }

        /// <summary>Both hands holding, or moving to, an upward-facing surface.</summary>
        private bool HandsOnTop()
        {
            var up = _player.transform.up;
            for (var i = 0; i < 2; i++)
                if (!_limbs[i].Planted || Vector3.Dot(
                        _limbs[i].Moving ? _limbs[i].ToNormal : _limbs[i].GripNormal, up) < 0.5f)
                    return false;
            return true;
        }

        /// <summary>How far the player's rig is into a crawl onto a top, 1 while climbing over one.</summary>
        public static float CrawlAmount(Player player)
        {
            foreach (var rig in Rigs)
                if (rig._player == player)
                    return rig._ok ? rig._mantling ? 1f : rig.Crawl() * rig._weight : 0f;
            return 0f;
        }

        /// <summary>Destroy every rig.</summary>
        public static void RemoveAll()
        {
            // Iterates over a copy, since OnDestroy removes each rig from the list.
            foreach (var rig in Rigs.ToArray())
                if (rig != null) Destroy(rig);
            Rigs.Clear();
        }

        /// <summary>How far a point is from a limb's root, in limb lengths.</summary>
        private static float Reach(Limb limb, Vector3 point) =>
            Vector3.Distance(limb.Root.position, point) / (limb.UpperLength + limb.LowerLength);

        /// <summary>The nearest distance to a surface in front of the body at a few heights.</summary>
        private static float SurfaceGap(Transform body, Vector3 wallNormal, Vector3 up)
        {
            // float.MaxValue when no probe hits within 1.5 m.
            var gap = float.MaxValue;
            foreach (var height in GapHeights)
                if (Physics.Raycast(body.position + up * height, -wallNormal, out var hit, 1.5f, SurfaceMask,
                        QueryTriggerInteraction.Ignore))
                    gap = Mathf.Min(gap, hit.distance);
            return gap;
        }

        /// <summary>A grip on the face in front of a spot.</summary>
        private bool FaceGrip(Limb limb, Vector3 home, Vector3 wallNormal, Vector3 lead,
            out Vector3 point, out Vector3 normal)
        {
            var length = limb.UpperLength + limb.LowerLength;
            // The cast starts 0.6 m out from the wall, so a spot inside the wall still finds its
            // face, and reaches twice the limb length past the spot. The hit's normal must be
            // within about 75° of the wall's (dot > 0.25).
            if (Physics.SphereCast(home + wallNormal * 0.6f, 0.04f, -wallNormal, out var hit,
                    0.6f + length * 2f, SurfaceMask, QueryTriggerInteraction.Ignore) &&
                hit.collider.attachedRigidbody != _body &&
                Vector3.Dot(hit.normal, wallNormal) > 0.25f &&
                ReachFrom(limb, hit.point, lead) <= 1.05f &&
                ReachFrom(limb, hit.point, lead) >= MinReach &&
                Acceptable(limb, hit.point, hit.normal, lead))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }

            point = home;
            normal = wallNormal;
            return false;
        }

        /// <summary>A grip on an upward-facing ledge above and behind a spot: the one nearest the spot
        /// found by casting down at steps into the wall.</summary>
        private bool LedgeGrip(Limb limb, Vector3 home, Vector3 wallNormal, Vector3 up, Vector3 lead,
            out Vector3 point, out Vector3 normal)
        {
            var length = limb.UpperLength + limb.LowerLength;
            var found = false;
            var best = float.MaxValue;
            point = home;
            normal = wallNormal;

            var above = home + up * 0.6f + wallNormal * 0.2f;
            // A solid just above and out from the spot means there is no open ledge there.
            if (Physics.CheckSphere(above, 0.05f, SurfaceMask, QueryTriggerInteraction.Ignore)) return false;

            // Steps go 0.1 m at a time into the wall, up to 0.9 m; the bound is 0.91 so float
            // rounding does not drop the last step.
            for (var depth = 0.1f; depth <= 0.91f; depth += 0.1f)
            {
                var from = home - wallNormal * depth + up * 0.6f;
                // Stops going deeper once the way in from above is blocked.
                if (Physics.Linecast(above, from, SurfaceMask, QueryTriggerInteraction.Ignore)) break;

                // Only an up-facing hit (over 0.55) that is not the face itself (under 0.9 toward
                // the wall normal) counts.
                if (!Physics.SphereCast(from, 0.04f, -up, out var hit, 1.2f + length * 1.5f, SurfaceMask,
                        QueryTriggerInteraction.Ignore) ||
                    hit.collider.attachedRigidbody == _body ||
                    Vector3.Dot(hit.normal, up) <= 0.55f ||
                    Vector3.Dot(hit.normal, wallNormal) >= 0.9f) continue;

                // Hands may take a ledge out to 1.4 limb lengths and feet to 1.05; neither may
                // take one closer than 0.45.
                if (ReachFrom(limb, hit.point, lead) > (limb.IsArm ? LedgeReach : 1.05f) ||
                    ReachFrom(limb, hit.point, lead) < MinReach ||
                    !Acceptable(limb, hit.point, hit.normal, lead)) continue;

                var distance = Vector3.Distance(hit.point, home);
                if (distance < best)
                {
                    best = distance;
                    point = hit.point;
                    normal = hit.normal;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>Bend a two-bone limb so its end reaches the target, its middle joint toward the
        /// pole, easing off near full stretch.</summary>
        private static void SolveTwoBone(Limb limb, Vector3 target, Vector3 pole, float weight)
        {
            var rootRotation = limb.Root.rotation;
            var midRotation = limb.Mid.rotation;
            var root = limb.Root.position;
            var upper = Vector3.Distance(root, limb.Mid.position);
            var lower = Vector3.Distance(limb.Mid.position, limb.End.position);
            var toTarget = target - root;
            var length = upper + lower;
            var distance = toTarget.magnitude;

            // soften the last part of the reach so the limb never snaps straight
            var soft = length * SoftReach;
            // Past 95% of the length, the reach eases toward full. With length 0.6 and soft 0.03,
            // a target 0.6 m away is reached to 0.57 + 0.03 × (1 − e⁻¹) ≈ 0.589 m.
            if (distance > length - soft)
                distance = length - soft + soft * (1f - Mathf.Exp(-(distance - length + soft) / soft));
            // Kept where the two bones can still form a triangle, so the cosine below stays in
            // range.
            var reach = Mathf.Clamp(distance, Mathf.Abs(upper - lower) + 0.01f, length - 0.001f);

            var direction = toTarget.normalized;
            var bend = Vector3.ProjectOnPlane(pole, direction);
            // The share of the pole lying off the limb's line: 1 when square to it, 0 along it.
            var poleShare = bend.magnitude / Mathf.Max(pole.magnitude, 0.0001f);
            var lastBend = Vector3.ProjectOnPlane(limb.Bend, direction);
            if (bend.sqrMagnitude > 1e-08f) bend /= bend.magnitude;

            // a pole nearly along the limb keeps the last bend direction
            if (lastBend.sqrMagnitude > 1e-06f && poleShare < PoleFlip)
                bend = bend.sqrMagnitude > 0.5f
                    ? Vector3.Slerp(lastBend.normalized, bend, poleShare / PoleFlip)
                    : lastBend.normalized;
            // With no pole and no last bend, world up off the line sets the bend.
            if (bend.sqrMagnitude < 1e-06f) bend = Vector3.ProjectOnPlane(Vector3.up, direction);
            bend.Normalize();
            limb.Bend = bend;

            // Law of cosines: the angle at the root between the target line and the upper bone.
            var cos = Mathf.Clamp((upper * upper + reach * reach - lower * lower) / (2f * upper * reach), -1f, 1f);
            var sin = Mathf.Sqrt(1f - cos * cos);
            var joint = root + direction * (upper * cos) + bend * (upper * sin);
            // The root first turns the middle joint onto its point; the middle then turns the end
            // onto the target line at the reach.
            limb.Root.rotation = Quaternion.FromToRotation(limb.Mid.position - root, joint - root) * limb.Root.rotation;
            var mid = limb.Mid.position;
            limb.Mid.rotation = Quaternion.FromToRotation(limb.End.position - mid, root + direction * reach - mid) *
                                limb.Mid.rotation;

            // Below full weight, both rotations blend from the pose they had before the solve.
            if (weight < 1f)
            {
                limb.Root.rotation = Quaternion.Slerp(rootRotation, limb.Root.rotation, weight);
                limb.Mid.rotation = Quaternion.Slerp(midRotation, limb.Mid.rotation, weight);
            }
        }

        /// <summary>Turn a hand's palm onto the surface, fingers pointing up it.</summary>
        private static void OrientHand(Limb limb, Vector3 surfaceNormal, Vector3 up, float weight)
        {
            if (limb.Index == null || limb.Middle == null || limb.Little == null) return;

            var fingers = (limb.Middle.position - limb.End.position).normalized;
            var across = (limb.Index.position - limb.Little.position).normalized;
            // The cross product is multiplied by Side, so back points the same way relative to
            // each hand.
            var back = Vector3.Cross(fingers, across).normalized * limb.Side;
            if (fingers.sqrMagnitude < 0.5f || back.sqrMagnitude < 0.5f) return;

            var forearm = (limb.End.position - limb.Mid.position).normalized;
            // The fingers point along the surface, between its up direction and the forearm's
            // line.
            var along = Vector3.ProjectOnPlane(up, surfaceNormal).normalized +
                        Vector3.ProjectOnPlane(forearm, surfaceNormal);
            if (along.sqrMagnitude < 0.01f) along = Vector3.ProjectOnPlane(fingers, surfaceNormal);

            var hand = Quaternion.LookRotation(fingers, back);
            var turn = Quaternion.LookRotation(along.normalized, -surfaceNormal) * Quaternion.Inverse(hand);
            // The hand turns at most 60° from the pose it was given.
            turn = Quaternion.RotateTowards(Quaternion.identity, turn, MaxWristTurn);
            limb.End.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * limb.End.rotation;
        }

        /// <summary>How far the palm is turned onto the surface, easing in while the hand holds.</summary>
        private static float PalmOn(Limb limb, float dt)
        {
            // Goes from 0 to 1 over 0.15 s.
            limb.Palm = Mathf.MoveTowards(limb.Palm, limb.Planted ? 1f : 0f, dt / PalmTime);
            return Mathf.SmoothStep(0f, 1f, limb.Palm);
        }

        /// <summary>The surface normal a free limb turns toward over time.</summary>
        private static Vector3 FreeNormal(Limb limb, Vector3 want, float dt)
        {
            if (limb.Normal.sqrMagnitude < 0.5f) return want;
            // At 60 fps each frame turns 1 − e^(−10/60) ≈ 15% toward the wanted normal.
            return Vector3.Slerp(limb.Normal, want, 1f - Mathf.Exp(-FreeNormalRate * dt)).normalized;
        }

        /// <summary>Draw the limbs and the spine as lines over everything.</summary>
        private void ShowSkeleton(bool show)
        {
            if (!show)
            {
                if (_bones != null)
                    foreach (var line in _bones)
                        line.gameObject.SetActive(false);
                return;
            }

            if (_bones == null)
            {
                _bones = new LineRenderer[5];
                var colours = new[] { Color.red, Color.yellow, Color.blue, Color.cyan, Color.white };
                for (var i = 0; i < _bones.Length; i++)
                {
                    var line = new GameObject("ClimbRigBones").AddComponent<LineRenderer>();
                    var material = new Material(Shader.Find("Hidden/Internal-Colored"));
                    // The lines always pass the depth test and draw late, so they show through
                    // geometry.
                    material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    material.renderQueue = 4000;
                    material.SetColor("_Color", colours[i]);
                    line.sharedMaterial = material;
                    line.useWorldSpace = true;
                    line.startWidth = line.endWidth = 0.02f;
                    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _bones[i] = line;
                }
            }

            for (var i = 0; i < 4; i++)
            {
                var limb = _limbs[i];
                _bones[i].gameObject.SetActive(true);
                _bones[i].positionCount = 3;
                _bones[i].SetPosition(0, limb.Root.position);
                _bones[i].SetPosition(1, limb.Mid.position);
                _bones[i].SetPosition(2, limb.End.position);
            }

            _bones[4].gameObject.SetActive(_hips != null && _head != null);
            if (_hips != null && _head != null)
            {
                _bones[4].positionCount = 6;
                _bones[4].SetPosition(0, _limbs[2].Root.position);
                _bones[4].SetPosition(1, _hips.position);
                _bones[4].SetPosition(2, _limbs[3].Root.position);
                _bones[4].SetPosition(3, _hips.position);
                _bones[4].SetPosition(4, _chest.position);
                _bones[4].SetPosition(5, _head.position);
            }
        }

        /// <summary>Show a ball at every held grip and at the centre of gravity.</summary>
        private void ShowMarkers(bool show)
        {
            if (show && _cogMarker == null)
            {
                var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(ball.GetComponent<Collider>());
                ball.name = "ClimbRigMarker_CoG";
                ball.transform.localScale = Vector3.one * 0.11f;
                var material = new Material(Shader.Find("Hidden/Internal-Colored"));
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                material.renderQueue = 4000;
                material.SetColor("_Color", Color.magenta);
                var renderer = ball.GetComponent<Renderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _cogMarker = ball.transform;
            }

            if (_cogMarker != null)
            {
                _cogMarker.gameObject.SetActive(show);
                if (show) _cogMarker.position = _cog;
            }

            foreach (var limb in _limbs)
            {
                if (limb == null) continue;
                if (!show || !limb.Planted)
                {
                    if (limb.Marker != null) limb.Marker.gameObject.SetActive(false);
                    continue;
                }

                if (limb.Marker == null)
                {
                    var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Destroy(ball.GetComponent<Collider>());
                    ball.name = "ClimbRigMarker_" + limb.Name;
                    ball.transform.localScale = Vector3.one * 0.07f;
                    var renderer = ball.GetComponent<Renderer>();
                    var material = new Material(Shader.Find("Hidden/Internal-Colored"));
                    material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                    material.renderQueue = 4000;
                    material.SetColor("_Color", limb.IsArm
                        ? limb.Side < 0f ? Color.red : Color.yellow
                        : limb.Side < 0f ? Color.blue : Color.cyan);
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    limb.Marker = ball.transform;
                }

                limb.Marker.gameObject.SetActive(true);
                limb.Marker.position = limb.Moving ? limb.To : limb.Grip;
            }
        }

        /// <summary>Shift the weight and turn the body with each hand and foot that moves.</summary>
        public static ConfigEntry<bool> Sway;

        /// <summary>Scales the sway. 0 turns it off.</summary>
        public static float SwayScale = 1f;

        private const float SideShiftFoot = 0.022f;
        private const float SideShiftHand = 0.01f;
        private const float HipTwistFoot = 3.5f;
        private const float HipRollFoot = 3f;
        private const float ChestTwistHand = 4f;
        private const float ChestRollHand = 2.5f;
        private const float SpineAbsorb = 0.5f;
        private const float SwaySmooth = 0.1f;

        private float _swaySide, _swayTwist, _swayRoll, _swayChestTwist, _swayChestRoll;
        private float _swaySideV, _swayTwistV, _swayRollV, _swayChestTwistV, _swayChestRollV;

        private static void BindSway(ConfigFile config)
        {
            Sway = config.Bind("Animation", "TorsoSway", true,
                "Shift the weight and turn the body with each hand and foot that moves, the way a climber does.");
        }

        private void ResetSway()
        {
            _swaySide = _swayTwist = _swayRoll = _swayChestTwist = _swayChestRoll = 0f;
            _swaySideV = _swayTwistV = _swayRollV = _swayChestTwistV = _swayChestRollV = 0f;
        }

        /// <summary>Shift and turn the hips with each moving foot and the chest with each moving hand,
        /// away from the side that moves.</summary>
        private void SwayWithLimbs(Transform body, Vector3 up, Vector3 right, float dt, float crawl)
        {
            if (_hips == null || dt <= 0f) return;

            var on = _active && !Mantling && !_mantling && crawl < 0.3f &&
                     (Sway == null || Sway.Value) && SwayScale > 0f;
            var side = 0f;
            var twist = 0f;
            var roll = 0f;
            var chestTwist = 0f;
            var chestRoll = 0f;
            if (on)
            {
                foreach (var limb in _limbs)
                {
                    if (!limb.Moving) continue;
                    // The swing peaks at mid-swing and is 0 at lift-off and landing. Moving the
                    // left foot (Side −1) shifts the hips 2.2 cm to the right.
                    var swing = Mathf.Sin(Mathf.PI * Mathf.Clamp01(limb.MoveT)) * limb.Weight;
                    if (limb.IsArm)
                    {
                        side -= limb.Side * SideShiftHand * swing;
                        chestTwist -= limb.Side * ChestTwistHand * swing;
                        chestRoll += limb.Side * ChestRollHand * swing;
                    }
                    else
                    {
                        side -= limb.Side * SideShiftFoot * swing;
                        twist += limb.Side * HipTwistFoot * swing;
                        roll += limb.Side * HipRollFoot * swing;
                    }
                }

                var scale = SwayScale * _weight;
                side *= scale;
                twist *= scale;
                roll *= scale;
                chestTwist *= scale;
                chestRoll *= scale;
            }

            _swaySide = Mathf.SmoothDamp(_swaySide, side, ref _swaySideV, SwaySmooth, float.MaxValue, dt);
            _swayTwist = Mathf.SmoothDamp(_swayTwist, twist, ref _swayTwistV, SwaySmooth, float.MaxValue, dt);
            _swayRoll = Mathf.SmoothDamp(_swayRoll, roll, ref _swayRollV, SwaySmooth, float.MaxValue, dt);
            _swayChestTwist = Mathf.SmoothDamp(_swayChestTwist, chestTwist, ref _swayChestTwistV, SwaySmooth,
                float.MaxValue, dt);
            _swayChestRoll = Mathf.SmoothDamp(_swayChestRoll, chestRoll, ref _swayChestRollV, SwaySmooth,
                float.MaxValue, dt);

            _hips.rotation = Quaternion.AngleAxis(_swayTwist, up) *
                             Quaternion.AngleAxis(_swayRoll, body.forward) * _hips.rotation;
            _hips.position += right * _swaySide;

            if (_spine.Length == 0) return;

            // The spine takes back part of the hips' turn and adds the chest's own.
            var spineTwist = _swayChestTwist - _swayTwist * SpineAbsorb;
            var spineRoll = _swayChestRoll - _swayRoll * SpineAbsorb;
            if (Mathf.Abs(spineTwist) < 0.001f && Mathf.Abs(spineRoll) < 0.001f) return;

            // Split evenly over the spine bones.
            var per = Quaternion.AngleAxis(spineTwist / _spine.Length, up) *
                      Quaternion.AngleAxis(spineRoll / _spine.Length, body.forward);
            foreach (var bone in _spine)
                bone.rotation = per * bone.rotation;
        }
    }
}
