/*
 * Defines a nine-component position value. The scaling methods treat X, Y, Z and U, V, W as linear
 * and A, B, C as angular. The struct offers component-wise addition and subtraction, index access
 * and IsEqual-based comparison. A Json.NET converter, attached through the attribute, writes the
 * nine components as named properties and reads them back into a new Position.
 */
using Solsarel.Core.Units;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Solsarel.Core.Numeric
{
    /// <summary>
    /// Routes Json.NET serialization of this struct through PositionJsonConverter below.
    /// </summary>
    [JsonConverter(typeof(PositionJsonConverter))]
    public struct Position : IEquatable<Position>
    {
        /// <summary>
        /// Mutable auto-properties; because this is a struct, changing one on a copy leaves the
        /// original untouched.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double U { get; set; }
        public double V { get; set; }
        public double W { get; set; }
        /// <summary>
        /// Returns new position with each linear element scaled
        /// </summary>
        public Position GetScaledLinear(double scale)
        {
            // Example: scale 2 on (1, 2, 3, 10, 20, 30, 4, 5, 6) gives (2, 4, 6, 10, 20, 30, 8,
            // 10, 12); A, B and C pass through unchanged.
            return new Position(X * scale, Y * scale, Z * scale,
                                A, B, C,
                                U * scale, V * scale, W * scale);
        }
        /// <summary>
        /// Returns new position with each angular element scaled
        /// </summary>
        public Position GetScaledAngular(double scale)
        {
            // Only A, B and C change; with scale 0.5, A = 90 becomes 45 while X stays as it is.
            return new Position(X, Y, Z,
                                A * scale, B * scale, C * scale,
                                U, V, W);
        }
        /// <summary>
        /// Returns new position with each linear and angular element scaled.
        /// </summary>
        public Position GetScaled(double linearScale, double angularScale)
        {
            // Does both scalings in one pass; GetScaled(s, 1) gives the same components as
            // GetScaledLinear(s).
            return new Position(X * linearScale, Y * linearScale, Z * linearScale,
                                A * angularScale, B * angularScale, C * angularScale,
                                U * linearScale, V * linearScale, W * linearScale);
        }
        /// <summary>
        /// Maps 0 to 8 onto X, Y, Z, A, B, C, U, V, W, the same order as the constructor's
        /// parameters.
        /// </summary>
        public double this[Int32 i]
        {
            get
            {
                switch (i)
                {
                    case 0: return X;
                    case 1: return Y;
                    case 2: return Z;
                    case 3: return A;
                    case 4: return B;
                    case 5: return C;
                    case 6: return U;
                    case 7: return V;
                    case 8: return W;
                }
                // Any index outside 0 to 8, negatives included, reads as 0.0 rather than throwing,
                // so this[9] returns 0.
                return 0.0d;
            }

            set
            {
                switch (i)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    case 3: A = value; break;
                    case 4: B = value; break;
                    case 5: C = value; break;
                    case 6: U = value; break;
                    case 7: V = value; break;
                    case 8: W = value; break;
                    // A write to an out-of-range index is silently ignored.
                    default: break;
                }
            }
        }
        public static Position operator +(Position p1, Position p2)
        {
            // Adds component by component; angular parts are summed the same way as linear ones,
            // with no wrapping.
            return new Position(p1.X + p2.X, p1.Y + p2.Y, p1.Z + p2.Z,
                                p1.A + p2.A, p1.B + p2.B, p1.C + p2.C,
                                p1.U + p2.U, p1.V + p2.V, p1.W + p2.W);
        }
        public static Position operator -(Position p1, Position p2)
        {
            return new Position(p1.X - p2.X, p1.Y - p2.Y, p1.Z - p2.Z,
                                p1.A - p2.A, p1.B - p2.B, p1.C - p2.C,
                                p1.U - p2.U, p1.V - p2.V, p1.W - p2.W);
        }

        /// <summary>
        /// Every parameter defaults to 0, so new Position(1, 2) gives X = 1, Y = 2 and the other
        /// seven 0.
        /// </summary>
        public Position(Double x = 0d, Double y = 0d, Double z = 0d,
                        Double a = 0d, Double b = 0d, Double c = 0d,
                        Double u = 0d, Double v = 0d, Double w = 0d
                        )
        {
            X = x;
            Y = y;
            Z = z;
            A = a;
            B = b;
            C = c;
            U = u;
            V = v;
            W = w;
        }

        public Position(Position p)
        {
            X = p.X;
            Y = p.Y;
            Z = p.Z;
            A = p.A;
            B = p.B;
            C = p.C;
            U = p.U;
            V = p.V;
            W = p.W;
        }

        /// <summary>
        /// Computed once as 10 to the sixth, 1,000,000, and passed as the second argument to every
        /// IsEqual call in this struct.
        /// </summary>
        private static readonly Double SCALED_MACH_EPS = Math.Pow(10 , 6);
              
        public bool ValueEquals(Position other)
        {
            if (Object.ReferenceEquals(this, other))
                return true;

            // True only when all nine components pass IsEqual against the matching component of
            // other; the && chain stops at the first one that fails.
            return X.IsEqual(other.X, SCALED_MACH_EPS) &&
                   Y.IsEqual(other.Y, SCALED_MACH_EPS) &&
                   Z.IsEqual(other.Z, SCALED_MACH_EPS) &&
                   A.IsEqual(other.A, SCALED_MACH_EPS) &&
                   B.IsEqual(other.B, SCALED_MACH_EPS) &&
                   C.IsEqual(other.C, SCALED_MACH_EPS) &&
                   U.IsEqual(other.U, SCALED_MACH_EPS) &&
                   V.IsEqual(other.V, SCALED_MACH_EPS) &&
                   W.IsEqual(other.W, SCALED_MACH_EPS);
        }

        public bool LinearValueEquals(Position other)
        {
            if (Object.ReferenceEquals(this, other))
                return true;

            // Same check as ValueEquals but skips A, B and C, so positions that differ only in
            // those components compare equal here.
            return X.IsEqual(other.X, SCALED_MACH_EPS) &&
                   Y.IsEqual(other.Y, SCALED_MACH_EPS) &&
                   Z.IsEqual(other.Z, SCALED_MACH_EPS) &&
                   U.IsEqual(other.U, SCALED_MACH_EPS) &&
                   V.IsEqual(other.V, SCALED_MACH_EPS) &&
                   W.IsEqual(other.W, SCALED_MACH_EPS);
        }

        /// <summary>
        /// IEquatable equality goes through ValueEquals, so it uses IsEqual with the shared
        /// argument rather than exact field comparison.
        /// </summary>
        public bool Equals(Position other) => ValueEquals(other);
    }

    /// <summary>
    /// Reads and writes a Position as a flat JSON object whose property names are the component
    /// letters.
    /// </summary>
    public class PositionJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Position);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loads the whole object first, so the nine properties can be looked up by name
            // whatever order they appear in.
            JObject jsonObj = JObject.Load(reader);
            // Each component is read with JsonHelpers.ReadProperty, passing 0 as the default
            // argument; all nine then feed the main constructor.
            double x = JsonHelpers.ReadProperty<Double>(jsonObj, "X", 0);
            double y = JsonHelpers.ReadProperty<Double>(jsonObj, "Y", 0);
            double z = JsonHelpers.ReadProperty<Double>(jsonObj, "Z", 0);
            double a = JsonHelpers.ReadProperty<Double>(jsonObj, "A", 0);
            double b = JsonHelpers.ReadProperty<Double>(jsonObj, "B", 0);
            double c = JsonHelpers.ReadProperty<Double>(jsonObj, "C", 0);
            double u = JsonHelpers.ReadProperty<Double>(jsonObj, "U", 0);
            double v = JsonHelpers.ReadProperty<Double>(jsonObj, "V", 0);
            double w = JsonHelpers.ReadProperty<Double>(jsonObj, "W", 0);

            return new Position(x, y, z, a, b, c, u, v, w);
        }

        //in theory we could have used default serializer since everyting is value type and field values map immediately to json properties
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Position pos;
            // A value that is not a Position is skipped without writing anything, so the writer
            // gets no token for it.
            if (value is Position)
                pos = (Position)value;
            else
                return;

            // Writes the components in X, Y, Z, A, B, C, U, V, W order, under the same names
            // ReadJson looks up.
            writer.WriteStartObject();
            JsonHelpers.WriteProperty(writer, "X", pos.X);
            JsonHelpers.WriteProperty(writer, "Y", pos.Y);
            JsonHelpers.WriteProperty(writer, "Z", pos.Z);
            JsonHelpers.WriteProperty(writer, "A", pos.A);
            JsonHelpers.WriteProperty(writer, "B", pos.B);
            JsonHelpers.WriteProperty(writer, "C", pos.C);
            JsonHelpers.WriteProperty(writer, "U", pos.U);
            JsonHelpers.WriteProperty(writer, "V", pos.V);
            JsonHelpers.WriteProperty(writer, "W", pos.W);
            writer.WriteEndObject();
        }
    }
}
