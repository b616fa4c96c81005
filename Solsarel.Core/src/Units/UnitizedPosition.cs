/*
 * Attaches linear and angular units to a Position so it can be compared or converted across units.
 * ValueEquals either requires the units to match, or scales the other position into this one's
 * units first. GetInNewUnits builds a converted copy. The JSON converter stores only the unit
 * abbreviations next to the position. On reading, it rebuilds placeholder units with Id -1 and a
 * conversion of 1.0.
 */
using Solsarel.Core.Numeric;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Solsarel.Core.Units
{
    [JsonConverter(typeof(UnitizedPositionJsonConverter))]
    public class UnitizedPosition
    {
        #region Properties

        public UnitDetail LinearUnits { get; }
        public UnitDetail AngularUnits { get; }
        public Position Position { get; }

        #endregion Properties

        #region Construction

        public UnitizedPosition(UnitDetail linearUnits, UnitDetail angularUnits, Position position)
        {
            LinearUnits = linearUnits ?? throw new ArgumentNullException(nameof(linearUnits));
            AngularUnits = angularUnits ?? throw new ArgumentNullException(nameof(angularUnits));
            Position = position;
        }

        #endregion Construction
        public bool ValueEquals(UnitizedPosition other, bool handleUnits = false)
        {
            if (other == null)
            { return false; }
            else if (this == other)
            { return true; }
            else if (!handleUnits)
            {
                // Units are compared with UnitDetail equality. The same place stored in inches and
                // in millimeters therefore gives false here.
                if ((LinearUnits == other.LinearUnits) &&
                    (AngularUnits == other.AngularUnits))
                { return Position.ValueEquals(other.Position); }
                else
                { return false; }
            }
            else
            {
                // GetConversionTo supplies the factors. With other in inches and this in
                // millimeters, the linear factor is 25.4 / 1.0 = 25.4. GetConversionTo throws when
                // the unit types differ.
                var scaledposition = other.Position.GetScaled(other.LinearUnits.GetConversionTo(LinearUnits), other.AngularUnits.GetConversionTo(AngularUnits));
                return Position.ValueEquals(scaledposition);
            }
        }

        public UnitizedPosition GetInNewUnits(UnitDetail linearUnits, UnitDetail angularUnits)
        {
            // Example: from degrees to radians, the angular factor is 1.0 / 57.2958 ≈ 0.01745.
            var linearconv = LinearUnits.GetConversionTo(linearUnits);
            var angularconv = AngularUnits.GetConversionTo(angularUnits);

            return new UnitizedPosition(linearUnits, angularUnits, Position.GetScaled(linearconv, angularconv));
        }
    }

    public class UnitizedPositionJsonConverter : JsonConverter
    {
        #region JsonConverter

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(UnitizedPosition);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);

            var linearunits = JsonHelpers.ReadProperty(jo, "LinearUnits", string.Empty);
            var angularunits = JsonHelpers.ReadProperty(jo, "AngularUnits", string.Empty);
            var position = JsonHelpers.ReadProperty(jo, "Position", default(Position));

            // These units carry no name, an Id of -1 and a conversion of 1.0. A conversion between
            // two of them yields 1.0, and they never equal catalog units.
            return new UnitizedPosition(new UnitDetail(-1, 0, UnitDetailType.Linear, string.Empty, linearunits, 1.0),
                                        new UnitDetail(-1, 0, UnitDetailType.Angular, string.Empty, angularunits, 1.0),
                                        position);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (!(value is UnitizedPosition up))
            { return; }

            writer.WriteStartObject();

            // Only the abbreviation is written, and that is all ReadJson restores.
            JsonHelpers.WriteProperty(writer, "LinearUnits", up.LinearUnits.Abbreviation);
            JsonHelpers.WriteProperty(writer, "AngularUnits", up.AngularUnits.Abbreviation);
            JsonHelpers.WriteProperty(writer, "Position", up.Position, serializer);

            writer.WriteEndObject();
        }

        #endregion JsonConverter
    }
}
