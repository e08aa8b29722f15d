using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RevitMcpAddin.Tests")]

namespace RevitMcpAddin
{
    /// <summary>
    /// Punto del vectorizador en píxeles. Es un struct: cada segmento guarda su propia copia de
    /// los extremos, así mover el extremo de un segmento no arrastra al vecino que nació de la
    /// misma esquina.
    /// </summary>
    public struct VecPoint
    {
        public float X;
        public float Y;

        public VecPoint(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Segmento del vectorizador. Es una clase: las etapas marcan y editan los segmentos que
    /// leen de las listas. Longitud, ángulo y orientación se recalculan con Update().
    /// </summary>
    public class VectorSegment
    {
        // Tolerancia de orientación: unos 5° respecto al eje (tan 5° ≈ 0.0875).
        private const float OrthoTolerance = 0.0875f;

        public VecPoint P1;
        public VecPoint P2;
        public bool Merged;
        public float Length { get; private set; }
        /// <summary>Ángulo de P1 a P2 en radianes, en (−π, π].</summary>
        public float Angle { get; private set; }
        public bool IsHorizontal { get; private set; }
        public bool IsVertical { get; private set; }

        public VectorSegment(VecPoint p1, VecPoint p2)
        {
            P1 = p1;
            P2 = p2;
            Update();
        }

        public void Update()
        {
            float dx = P2.X - P1.X, dy = P2.Y - P1.Y;
            Length = MathF.Sqrt(dx * dx + dy * dy);
            Angle = MathF.Atan2(dy, dx);
            if (Angle <= -MathF.PI) Angle = MathF.PI;
            IsHorizontal = Length > 0f && Math.Abs(dy) <= Math.Abs(dx) * OrthoTolerance;
            IsVertical = Length > 0f && Math.Abs(dx) <= Math.Abs(dy) * OrthoTolerance;
        }

        /// <summary>Lo deja exactamente horizontal o vertical (el eje más cercano), sobre la línea media.</summary>
        public void SnapOrthogonal()
        {
            if (Math.Abs(P2.X - P1.X) >= Math.Abs(P2.Y - P1.Y))
                P1.Y = P2.Y = (P1.Y + P2.Y) / 2f;
            else
                P1.X = P2.X = (P1.X + P2.X) / 2f;
            Update();
        }
    }
}
