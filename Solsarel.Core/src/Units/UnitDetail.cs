#if !P3D
using Solsarel.Core.Unique;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Solsarel.Core.Units
{
    [JsonConverter(typeof(UnitDetailJsonConverter))]
    public class UnitDetail : IUniqueEntity<UnitDetail>, IEquatable<UnitDetail>
    {
        #region Properties

        public int Id { get; }
        public int Revision { get; }
        public string Name { get; }
        public string Abbreviation { get; }
        public double ConversionToBase { get; }
        public UnitDetailType UnitType { get; }
        public bool IsBaseReference => DoubleExtensions.IsEqual(ConversionToBase, 1.0, Math.Pow(10d, 12d));

        #endregion Properties

        #region Construction

        public UnitDetail(int id, int revision, UnitDetailType unitType, string name, string abbreviation, double conversionToBase)
        {
            Id = id;
            Revision = revision;
            UnitType = unitType;
            Name = name;
            Abbreviation = abbreviation;
            if (conversionToBase.IsEqual(0.0, Math.Pow(10d, 12d)))
            { throw new Exception("Conversion argument may not be zero"); }
            ConversionToBase = conversionToBase;
        }

        public UnitDetail(UnitDetail other)
            : this(other.Id, other.Revision, other.UnitType, other.Name, other.Abbreviation, other.ConversionToBase)
        { }

        public UnitDetail()
        {
            Id = -1;
            Revision = 0;
            Name = "New Unit";
        }

        #endregion Construction

        #region IUniqueEntity

        public UnitDetail GetUniqueCopy(int id, int index)
        {
            return new UnitDetail(id, Revision, UnitType, Name.CreateOrUpdateStringWithIndex(index), Abbreviation.CreateOrUpdateStringWithIndex(index), ConversionToBase);
        }

        public UnitDetail GetCopyWithNewId(int id)
        {
            return new UnitDetail(id, Revision, UnitType, Name, Abbreviation, ConversionToBase);
        }

        public bool CouldCollide(UnitDetail other)
        {
            return (Name.EitherContainsLowerInvariant(other.Name));
        }

        public bool IsUniqueMatch(UnitDetail other)
        {
            if (other is null)
            { return false; }
            else if (ReferenceEquals(this, other))
            { return true; }
            return ((Id == other.Id) || Name.CompareLowerNoWhitespace(other.Name) || Abbreviation.CompareLowerNoWhitespace(other.Abbreviation));
        }

        #endregion IUniqueEntity

        #region IEquatable

        public bool Equals(UnitDetail other)
        {
            if (other is null)
            { return false; }
            else if (ReferenceEquals(this, other))
            { return true; }
            else
            {
                return ((Id == other.Id) &&
                        (Revision == other.Revision) &&
                        (Name.CompareLowerNoWhitespace(other.Name)) &&
                        (Abbreviation.CompareLowerNoWhitespace(other.Abbreviation)) &&
                        (UnitType == other.UnitType));
            }
        }
        public override bool Equals(object obj)
        {
            return ((obj is UnitDetail ud) && Equals(ud));
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(UnitDetail left, UnitDetail right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(UnitDetail left, UnitDetail right)
        {
            return !object.Equals(left, right);
        }

        #endregion IEquatable

        #region Helpers

        public double GetConversionFrom(UnitDetail other)
        {
            if (other.UnitType != UnitType)
            { throw new Exception("Unit types must be the same to get conversion value"); }

            return other.ConversionToBase / ConversionToBase;
        }

        public double GetConversionTo(UnitDetail other)
        {
            if (other.UnitType != UnitType)
            { throw new Exception("Unit types must be the same to get conversion value"); }

            return ConversionToBase / other.ConversionToBase;
        }

        #endregion Helpers
    }

    public class UnitDetailJsonConverter : JsonConverter
    {
        #region JsonConverter

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(UnitDetail);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);

            int id = JsonHelpers.ReadProperty(jo, "Id", 0);
            if (id <= 0)
            { return null; }

            int revision = JsonHelpers.ReadProperty(jo, "Revision", 0);
            string name = JsonHelpers.ReadProperty(jo, "Name", string.Empty);
            string abbreviation = JsonHelpers.ReadProperty(jo, "Abbreviation", string.Empty);
            double conversionToBase = JsonHelpers.ReadProperty(jo, "ConversionToBase", 1.0);
            UnitDetailType type = (UnitDetailType)JsonHelpers.ReadProperty(jo, "UnitType", 0);

            return new UnitDetail(id, revision, type, name, abbreviation, conversionToBase);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (!(value is UnitDetail ud))
            { return; }

            writer.WriteStartObject();

            JsonHelpers.WriteProperty(writer, "Id", ud.Id);
            JsonHelpers.WriteProperty(writer, "Revision", ud.Revision);
            JsonHelpers.WriteProperty(writer, "Name", ud.Name?.Trim());
            JsonHelpers.WriteProperty(writer, "Abbreviation", ud.Abbreviation?.Trim());
            JsonHelpers.WriteProperty(writer, "ConversionToBase", ud.ConversionToBase);
            JsonHelpers.WriteProperty(writer, "UnitType", ud.UnitType);

            writer.WriteEndObject();
        }

        #endregion JsonConverter
    }
}
#endif
