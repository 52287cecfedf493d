/*
 * A serialisable holder for one Variant value, with a label for display.
 */
using System.Runtime.Serialization;

namespace Licencing
{
    /// <summary>
    /// The licensed edition; the licence's "Edition" feature holds the Variant number.
    /// </summary>
    [DataContract]
    public class Edition
    {
        /// <summary>
        /// Numbered as Entitlement.ApplicationEdition.
        /// </summary>
        public enum Variant
        {
            /// <summary>
            /// The members are unnumbered, so Single is 0, Home 1 and Business 2; the int
            /// constructor relies on this order.
            /// </summary>
            Single,
            Home,
            Business
        }

        /// <summary>
        /// Leaves Value at its default, Single.
        /// </summary>
        public Edition()
        {
        }

        public Edition(Variant variant)
        {
            Value = variant;
        }

        public Edition(int variant)
        {
            // The cast does not check the range, so Edition(5) holds the undefined value 5.
            Value = (Variant)variant;
        }

        [DataMember] public Variant Value { get; set; }

        public string ToLabel()
        {
            switch (Value)
            {
                case Variant.Single:
                    return "Single user";
                case Variant.Home:
                    return "Home";
                case Variant.Business:
                    return "Business";
                default:
                    // Reached only for values outside the enum, which print as their number, so
                    // new Edition(5).ToLabel() returns "5".
                    return Value.ToString();
            }
        }
    }
}
