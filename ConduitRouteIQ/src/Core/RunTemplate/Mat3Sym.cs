/*
 * Stores a symmetric 3×3 matrix as six upper-triangle entries and solves linear problems with it.
 * FromColumns builds the matrix by accumulating outer products. Eigen diagonalises a local copy
 * with cyclic Jacobi rotations, using the private Jacobi helper for each plane. PseudoInverseTimes
 * applies the pseudo-inverse to a vector from that decomposition, dropping near-zero eigenvalues
 * so that a rank-deficient matrix still gives a finite result.
 */
using System;
using System.Collections.Generic;
using ConduitRouteIQ.Core.ZoneRouting;

namespace ConduitRouteIQ.Core.RunTemplate
{
    /// <summary>Symmetric 3×3 matrix (upper triangle stored).</summary>
    public struct Mat3Sym
    {
        /// <summary>
        /// M01, M02 and M12 also stand for the mirrored lower entries, so Multiply reads each of
        /// them twice.
        /// </summary>
        public double M00;
        public double M01;
        public double M02;
        public double M11;
        public double M12;
        public double M22;

        public Mat3Sym(double m00, double m01, double m02, double m11, double m12, double m22)
        {
            M00 = m00;
            M01 = m01;
            M02 = m02;
            M11 = m11;
            M12 = m12;
            M22 = m22;
        }

        /// <summary>Sum of the outer products c·cᵀ of the given vectors.</summary>
        public static Mat3Sym FromColumns(IList<Vec3> cols)
        {
            // A null or empty list leaves the zero matrix. For example, the single vector (1, 2,
            // 0) gives M00 = 1, M01 = 2, M11 = 4, and every other entry 0.
            Mat3Sym result = default(Mat3Sym);
            if (cols != null)
            {
                foreach (Vec3 c in cols)
                {
                    result.M00 += c.X * c.X;
                    result.M01 += c.X * c.Y;
                    result.M02 += c.X * c.Z;
                    result.M11 += c.Y * c.Y;
                    result.M12 += c.Y * c.Z;
                    result.M22 += c.Z * c.Z;
                }
            }
            return result;
        }

        public Vec3 Multiply(Vec3 v)
        {
            return new Vec3(
                M00 * v.X + M01 * v.Y + M02 * v.Z,
                M01 * v.X + M11 * v.Y + M12 * v.Z,
                M02 * v.X + M12 * v.Y + M22 * v.Z);
        }

        /// <summary>Eigenvalues and eigenvectors by cyclic Jacobi rotations.</summary>
        public void Eigen(out double[] eval, out Vec3[] evec)
        {
            // Works on local copies, so calling Eigen does not change the struct itself.
            double a00 = M00, a01 = M01, a02 = M02, a11 = M11, a12 = M12, a22 = M22;
            // Eigenvector matrix; column k holds eigenvector k.
            double v00 = 1.0, v01 = 0.0, v02 = 0.0;
            double v10 = 0.0, v11 = 1.0, v12 = 0.0;
            double v20 = 0.0, v21 = 0.0, v22 = 1.0;

            // Each sweep zeroes the three off-diagonal entries in turn. A rotation can refill an
            // entry cleared earlier, so sweeps repeat until the off-diagonal sum falls below 1e-18
            // or 24 sweeps have run. Either way, the diagonal is then returned as the eigenvalues.
            for (int sweep = 0; sweep < 24; sweep++)
            {
                if (Math.Abs(a01) + Math.Abs(a02) + Math.Abs(a12) < 1e-18) break;
                // In plane (0,1) the third axis is 2, so a02 and a12 are the shared entries. The v
                // arguments are columns 0 and 1 of the eigenvector matrix.
                Jacobi(ref a00, ref a11, ref a01, ref a02, ref a12, ref v00, ref v10, ref v20, ref v01, ref v11, ref v21, 0, 1);
                Jacobi(ref a00, ref a22, ref a02, ref a01, ref a12, ref v00, ref v10, ref v20, ref v02, ref v12, ref v22, 0, 2);
                Jacobi(ref a11, ref a22, ref a12, ref a01, ref a02, ref v01, ref v11, ref v21, ref v02, ref v12, ref v22, 1, 2);
            }

            // Eigenvalues come back unsorted, in diagonal order, and evec[k] pairs with eval[k].
            eval = new[] { a00, a11, a22 };
            evec = new[]
            {
                new Vec3(v00, v10, v20),
                new Vec3(v01, v11, v21),
                new Vec3(v02, v12, v22)
            };
        }

        // One rotation in the (p, q) plane that zeroes apq; apr / aqr are the entries shared
        // with the third axis, vp* / vq* the eigenvector columns p and q.
        private static void Jacobi(ref double app, ref double aqq, ref double apq, ref double apr, ref double aqr,
            ref double vp0, ref double vp1, ref double vp2, ref double vq0, ref double vq1, ref double vq2, int p, int q)
        {
            // Skipping a zero apq prevents Atan2(0, negative) from producing an angle of π/2,
            // which would swap axes p and q for no gain.
            if (Math.Abs(apq) < 1e-300) return;

            // The angle satisfies tan 2θ = 2·apq / (aqq − app), which makes the rotated
            // off-diagonal term sin·cos·(app − aqq) + (cos² − sin²)·apq vanish. For example, app =
            // aqq = 1 and apq = 1 give θ = 45° and a new diagonal of 0 and 2.
            double angle = 0.5 * Math.Atan2(2.0 * apq, aqq - app);
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            double newPP = cos * cos * app - 2.0 * sin * cos * apq + sin * sin * aqq;
            double newQQ = sin * sin * app + 2.0 * sin * cos * apq + cos * cos * aqq;
            double newPR = cos * apr - sin * aqr;
            double newQR = sin * apr + cos * aqr;
            app = newPP;
            aqq = newQQ;
            // Set to exact zero, rather than the rounded rotated value, so the sweep convergence
            // test can reach its threshold.
            apq = 0.0;
            apr = newPR;
            aqr = newQR;

            // The temporary keeps the old vp value, which vq still needs, before vp is
            // overwritten. The same rotation is applied to each row of columns p and q.
            double tmp = cos * vp0 - sin * vq0;
            vq0 = sin * vp0 + cos * vq0;
            vp0 = tmp;
            tmp = cos * vp1 - sin * vq1;
            vq1 = sin * vp1 + cos * vq1;
            vp1 = tmp;
            tmp = cos * vp2 - sin * vq2;
            vq2 = sin * vp2 + cos * vq2;
            vp2 = tmp;
        }

        /// <summary>
        /// Pseudo-inverse times <paramref name="rhs"/>: eigenvalues at or below
        /// eps · (largest |eigenvalue|) are treated as zero.
        /// </summary>
        public Vec3 PseudoInverseTimes(Vec3 rhs, double eps = 1e-12)
        {
            double[] values;
            Vec3[] vectors;
            Eigen(out values, out vectors);

            double maxAbs = 0.0;
            for (int i = 0; i < 3; i++)
                maxAbs = Math.Max(maxAbs, Math.Abs(values[i]));
            // The cutoff is relative to the largest eigenvalue. With eigenvalues 5, 0 and 1e-15
            // and the default eps, the cutoff is 5e-12, so only the 5 term is used. For a zero
            // matrix the cutoff is 0, every term is skipped, and the result is the zero vector.
            double cutoff = maxAbs * eps;

            Vec3 result = Vec3.Zero;
            for (int i = 0; i < 3; i++)
            {
                double value = values[i];
                if (Math.Abs(value) <= cutoff) continue;
                Vec3 v = vectors[i];
                // Each kept eigenpair adds v·(v·rhs)/λ, which is the component of rhs along v
                // scaled by 1/λ.
                result += v * (v.Dot(rhs) / value);
            }
            return result;
        }
    }
}
