/*
 * Attachment point of a provider node, placed on a sphere around that provider. The solver first
 * collects one projected point per link with CumulatePosOntoSphere, then SetPosFromCumulated
 * averages them and projects the result back onto the sphere. RepelFromPeers and MoveToSphere
 * later adjust the point without leaving the sphere. All positions are measured from the
 * provider's current coordinates, so the provider must be placed first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVANIX;

namespace SoaScape3D
{
    public class SubNode2
    {
        public int SubNodeIndex { get; protected set; }
        public int ProviderIndex { get; protected set; }
        public SolverNode2 Provider;
        public SUBNODE_TYPE Kind { get; protected set; }

        public NodePosition2 P { get; protected set; } = new NodePosition2();

        public float X => this.P.X;
        public float Y => this.P.Y;
        public float Z => this.P.Z;

        /// <summary>
        /// Holds one projected point per contributing link. The list is never cleared, so each
        /// SetPosFromCumulated call averages every point gathered so far.
        /// </summary>
        List<SpherePosition> m_sphereForces = new List<SpherePosition>();


        public SubNode2(int subNodeIdx, SolverNode2 provider, SUBNODE_TYPE subnodeType)
        {
            SubNodeIndex = subNodeIdx;
            Provider = provider;
            ProviderIndex = provider.NodeIndex;
            Kind = subnodeType;
        }


        public bool HasSphereForces()
        {
            return m_sphereForces.Count > 0;
        }

        public void CumulatePosOntoSphere(float pX, float pY, float pZ, float radius)
        {
            m_sphereForces.Add(ProjectOntoSphere(pX, pY, pZ, radius));
        }

        /// <summary>
        /// Example: provider at (0,0,0), point (3,4,0), radius 10 gives distance 5, coeff 2 and the
        /// result (6,8,0) with Distance 5. A point on the provider uses distance 0.01, and since
        /// the offset is zero the result stays at the provider.
        /// </summary>
        public SpherePosition ProjectOntoSphere(float pX, float pY, float pZ, float radius)
        {
            float normX = pX - Provider.X;
            float normY = pY - Provider.Y;
            float normZ = pZ - Provider.Z;

            double distance = Math.Sqrt(normX * normX + normY * normY + normZ * normZ);

            if (distance == 0) distance = 0.01;

            double coeff = radius / distance;

            return new SpherePosition(Provider.X + (float)coeff * normX, Provider.Y + (float)coeff * normY, Provider.Z + (float)coeff * normZ, distance);
        }


        public void SetPosFromCumulated(float radius, bool keepOld = false)
        {
            double totalDistance = 0;
            double maxDistance = 0;
            int ncycles = m_sphereForces.Count;

            float newX, newY, newZ;
            if (keepOld)
            {
                newX = this.P.X;
                newY = this.P.Y;
                newZ = this.P.Z;
            }
            else if (ncycles == 0)
            {
                // With no links, a fixed point derived from the subnode's position in its
                // provider's list is used, for example index 0 gives (10,0,-10). That point is
                // then projected around the provider.
                int idx = Provider.SubNodes.IndexOf(this);
                newX = (idx + 1) * 10;
                newY = (idx) * 10;
                newZ = (idx - 1) * 10;
            }
            else
            {
                newX = 0;
                newY = 0;
                newZ = 0;
            }

            foreach (var sp in m_sphereForces)
            {
                if (sp.Distance > maxDistance)
                {
                    maxDistance = sp.Distance;
                }
                totalDistance += sp.Distance;
            }

            foreach (var sp in m_sphereForces)
            {
                newX += sp.X / ncycles;
                newY += sp.Y / ncycles;
                newZ += sp.Z / ncycles;
            }
            // With keepOld, the sum of the current position and the average is halved, giving
            // their midpoint.
            if (keepOld)
            {
                newX /= 2;
                newY /= 2;
                newZ /= 2;
            }

            var result = ProjectOntoSphere(newX, newY, newZ, radius);

            this.P.X = result.X;
            this.P.Y = result.Y;
            this.P.Z = result.Z;
        }

        public void MoveTo(NodePosition2 pos)
        {
            this.P.X = pos.X;
            this.P.Y = pos.Y;
            this.P.Z = pos.Z;
        }

        public void MoveToSphere(float radius)
        {
            var sphere = ProjectOntoSphere(this.P.X, this.P.Y, this.P.Z, radius);
            this.P.X = sphere.X;
            this.P.Y = sphere.Y;
            this.P.Z = sphere.Z;
        }

        /// <summary>
        /// Unlike SolverNode2, no axis is pinned here.
        /// </summary>
        public void NormalizePosition(NodePosition2 move, NodePosition2 resize)
        {
            P.X += move.X;
            P.Y += move.Y;
            P.Z += move.Z;
            P.X *= resize.X;
            P.Y *= resize.Y;
            P.Z *= resize.Z;
        }

        /// <summary>
        /// Sums the repulsion from all siblings, itself included, and projects the sum's direction
        /// onto the sphere. The sum is added to the current position, and the direction is taken
        /// from the provider.
        /// </summary>
        internal void RepelFromPeers(float radius, Force3D force)
        {
            // A lone subnode has no peers and stays where it is.
            if (Provider.SubNodes.Count < 2) return;
            float X = 0;
            float Y = 0;
            float Z = 0;
            foreach (var sn in Provider.SubNodes)
            {
                // The subnode's own entry has distance 0 and a zero offset, so with a finite
                // Repel(0) it adds nothing.
                double distance = Math.Sqrt((P.X - sn.P.X) * (P.X - sn.P.X) + (P.Y - sn.P.Y) * (P.Y - sn.P.Y) + (P.Z - sn.P.Z) * (P.Z - sn.P.Z));
                float repel = force.Repel(distance);
                X += repel * (this.P.X - sn.P.X);
                Y += repel * (this.P.Y - sn.P.Y);
                Z += repel * (this.P.Z - sn.P.Z);
            }
            // Only the direction from the provider survives the projection, so the sphere bounds
            // the step size.
            var sphere = ProjectOntoSphere(this.P.X + X, this.P.Y + Y, this.P.Z + Z, radius);
            this.P.X = sphere.X;
            this.P.Y = sphere.Y;
            this.P.Z = sphere.Z;
        }
    }
}
