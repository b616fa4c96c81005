/*
 * Stores one spring-back row, which pairs a bend angle with a spring angle and links to a set of
 * die-set material profile parameters by both id and Guid. Entries can be compared by value,
 * copied member by member, and sorted by bend angle with SpringBackEntryComparer.
 */
using Solsarel.Core;
using Solsarel.Core.Extensions;
using System.Collections.Generic;

namespace Solsarel.Domain.Bender
{

    public class SpringBackEntry : Entity
    {

        public int DieSetMaterialProfileParametersId { get; set; }

        public System.Guid DieSetMaterialProfileParametersGuid { get; set; }

        public double BendAngle { get; set; }

        public double SpringAngle { get; set; }


        /// <summary>
        /// Identity, timestamp and both foreign keys must match exactly, but the two angles go
        /// through FuzzyEquals so that small floating-point differences are not treated as a
        /// change. A null argument returns false.
        /// </summary>
        public bool ValuesEquals(SpringBackEntry other)
        {
            if (other is null)
                return false;

            return Id == other.Id
                && Guid == other.Guid
                && LastModified == other.LastModified
                && DieSetMaterialProfileParametersId == other.DieSetMaterialProfileParametersId
                && DieSetMaterialProfileParametersGuid == other.DieSetMaterialProfileParametersGuid
                && BendAngle.FuzzyEquals(other.BendAngle)
                && SpringAngle.FuzzyEquals(other.SpringAngle);
        }

        /// <summary>
        /// Copies the same seven members that ValuesEquals compares.
        /// </summary>
        public SpringBackEntry GetDeepCopy()
        {
            SpringBackEntry result = new SpringBackEntry
            {
                Id = Id,
                Guid = Guid,
                LastModified = LastModified,
                DieSetMaterialProfileParametersId = DieSetMaterialProfileParametersId,
                DieSetMaterialProfileParametersGuid = DieSetMaterialProfileParametersGuid,
                BendAngle = BendAngle,
                SpringAngle = SpringAngle
            };
            return result;
        }

    } //class

    public class SpringBackEntryComparer : IComparer<SpringBackEntry>
    {

        /// <summary>
        /// Sorts by BendAngle only, so two distinct entries with equal bend angles compare as 0,
        /// and a null entry sorts before any entry.
        /// </summary>
        public int Compare(SpringBackEntry? x, SpringBackEntry? y)
        {

            if (ReferenceEquals(x, y))
                return 0;
            if (x is null)
                return -1;
            if (y is null)
                return 1;

            return x.BendAngle.CompareTo(y.BendAngle);
        }
    } //class

}
