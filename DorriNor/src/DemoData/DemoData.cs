/*
 * Builds an in-memory list of uppercase first names for demo users, adding them one at a time in a
 * fixed order.
 */
using System.Collections.Generic;

namespace DorriNor.DemoData
{
    /// <summary>
    /// Static holder for demo data with no fields, so every call to AddUsers starts from nothing.
    /// </summary>
    public static class DemoData
    {
        /// <summary>
        /// Each call creates its own new list, so names do not build up across repeated calls.
        /// </summary>
        public static void AddUsers()
        {
            // Starts empty with default capacity and grows as the 48 names below are appended.
            List<string> fNames = new List<string>();

            // Names keep the order in which they are added, so MARY is at index 0 and ANN is at
            // index 47.
            fNames.Add("MARY");
            fNames.Add("PATRICIA");
            fNames.Add("LINDA");
            fNames.Add("BARBARA");
            fNames.Add("ELIZABETH");
            fNames.Add("JENNIFER");
            fNames.Add("MARIA");
            fNames.Add("SUSAN");
            fNames.Add("MARGARET");
            fNames.Add("DOROTHY");
            fNames.Add("LISA");
            fNames.Add("NANCY");
            fNames.Add("KAREN");
            fNames.Add("BETTY");
            fNames.Add("HELEN");
            fNames.Add("SANDRA");
            fNames.Add("DONNA");
            fNames.Add("CAROL");
            fNames.Add("RUTH");
            fNames.Add("SHARON");
            fNames.Add("MICHELLE");
            fNames.Add("LAURA");
            fNames.Add("SARAH");
            fNames.Add("KIMBERLY");
            fNames.Add("DEBORAH");
            fNames.Add("JESSICA");
            fNames.Add("SHIRLEY");
            fNames.Add("CYNTHIA");
            fNames.Add("ANGELA");
            fNames.Add("MELISSA");
            fNames.Add("BRENDA");
            fNames.Add("AMY");
            fNames.Add("ANNA");
            fNames.Add("REBECCA");
            fNames.Add("VIRGINIA");
            fNames.Add("KATHLEEN");
            fNames.Add("PAMELA");
            fNames.Add("MARTHA");
            fNames.Add("DEBRA");
            fNames.Add("AMANDA");
            fNames.Add("STEPHANIE");
            fNames.Add("CAROLYN");
            fNames.Add("CHRISTINE");
            fNames.Add("MARIE");
            fNames.Add("JANET");
            fNames.Add("CATHERINE");
            fNames.Add("FRANCES");
            fNames.Add("ANN");
        }
    }
}
