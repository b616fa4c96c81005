/*
 * Integer category codes for material, stock material and die set.
 */
namespace Solsarel.Domain
{
    public static class CategoryTypes
    {
        public const int Material = 10;
        public const int StockMaterial = 20;
        public const int DieSet = 30;
    }

}
