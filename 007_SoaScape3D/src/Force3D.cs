/*
 * Force laws that turn a distance into a scalar strength, each scaled by Size. The base class
 * returns 1 for both directions and throws from GetForceType.
 */
using System;
using System.CodeDom;

namespace SoaScape3D
{
    public enum ForceType { Linear = 0, Exponential = 1, Quadratic = 2 };

    public class Force3D
    {
        public float Size;
        public virtual ForceType GetForceType()
        {
            throw new Exception("Not implemented");
        }
        public virtual float Attract(double distance){ return 1.0f; }
        public virtual float Repel(double distance) { return 1.0f; }
    }
    public class ForceLinear : Force3D
    {
        public override ForceType GetForceType()
        {
            return ForceType.Linear;
        }
        public override float Attract(double distance)
        {
            // Linear attraction grows in proportion to distance and linear repulsion falls as
            // 1/distance. The quadratic laws square the distance in both directions.
            return (float) (Size * distance);
        }
        public override float Repel(double distance)
        {
            return (float)(Size / distance);
        }
    }
    public class ForceQuadratic : Force3D
    {
        public override ForceType GetForceType()
        {
            return ForceType.Quadratic;
        }
        public override float Attract(double distance)
        {
            return (float)(Size * (distance*distance));
        }
        public override float Repel(double distance)
        {
            return (float)(Size / (distance*distance));
        }
    }
    public class ForceExponential : Force3D
    {
        public override ForceType GetForceType()
        {
            return ForceType.Exponential;
        }
        public override float Attract(double distance)
        {
            // Size is multiplied by Size raised to the distance, so with a Size below 1 the
            // attraction shrinks as distance grows.
            return (float)(Size * Math.Pow(Size, distance));
        }
        public override float Repel(double distance)
        {
            // Size acts here as the decay rate rather than a scale. Example: Size 0.2 at distance
            // 10 gives 5000 / 2.7^2, about 686.
            return (float)(5000.0 * Math.Pow(2.7, -Size * distance));
        }
    }
}
