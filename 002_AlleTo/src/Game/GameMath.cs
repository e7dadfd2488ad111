using System;

namespace AlleTo.Game {
    public static class GameMath {
        const float Pi = (float)Math.PI;
        const float TwoPi = (float)(Math.PI * 2.0);

        /// <summary>Signed difference between two headings, always within plus or minus pi.</summary>
        public static float AngleDelta(float a, float b) {
            // The C# % keeps the sign of b - a, so d starts anywhere in (-2pi, 2pi) and the two
            // steps below fold it in.
            float d = (b - a) % TwoPi;
            if (d > Pi) d -= TwoPi;
            // Exactly -pi becomes pi, so the result lies in (-pi, pi].
            if (d <= -Pi) d += TwoPi;
            return d;
        }

        public static float WrapAngle(float a) {
            // Like AngleDelta, folds any angle into (-pi, pi]; 3pi/2 becomes -pi/2.
            a %= TwoPi;
            if (a > Pi) a -= TwoPi;
            if (a <= -Pi) a += TwoPi;
            return a;
        }

        /// <summary>
        /// Turns an angle toward a target along the shorter way, closing a share
        /// of the gap that grows with the rate and the time step.
        /// </summary>
        public static float TurnToward(float current, float target, float rate, float dt) {
            // The share closed is 1 - e^(-rate*dt), under 1 for any positive step: rate 5 and dt
            // 0.1 closes about 39% of the gap.
            return current + AngleDelta(current, target) * (1f - (float)Math.Exp(-rate * dt));
        }

        public static float Hypot(float x, float z) {
            return (float)Math.Sqrt(x * x + z * z);
        }
    }
}
