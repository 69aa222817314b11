/*
 * Pairs a projected sphere point with the distance measured before projection, stored per link by
 * SubNode2.
 */
namespace SoaScape3D
{
    public class SpherePosition : NodePosition2
    {
        public double Distance;

        public SpherePosition(float x, float y, float z, double distance)
        {
            X = x;
            Y = y;
            Z = z;
            Distance = distance;
        }
    }
}
