using UnityEngine;

namespace NOTacMap
{
    static class Kinematics
    {
        internal const float Gravity = 9.81f;

        // Seconds until a body this high above the ground, climbing at this speed (negative when
        // sinking), reaches the ground under gravity alone, with no drag: the later root of
        // height + verticalSpeed * t - Gravity * t * t / 2 = 0.
        internal static float FallTime(float height, float verticalSpeed)
        {
            return (verticalSpeed + Mathf.Sqrt(verticalSpeed * verticalSpeed + 2f * Gravity * Mathf.Max(height, 0f))) / Gravity;
        }
    }
}
