/*
 * Names the kinds of folder with fixed numbers starting at 1. The ToIcon extension method maps
 * each kind to an icon file name. ToIcon starts from activfolder.png and replaces it only for
 * kinds that have their own picture.
 */
namespace DataObjects.Model
{
    public static class FolderType
    {
        /// <summary>
        /// Numbering starts at 1, so an int of 0 cast to this type matches no member.
        /// </summary>
        public enum Type
        {
            Home = 1,
            Recent = 2,
            ProjectRoot = 3,
            Favourites = 4,
            PersonalRoot = 5,
            Personal = 6,
            Project = 7,
            Disabled = 8,
            Monitored = 9,
            Deleted=10,
            /// <summary>
            /// A folder a user made inside the repository.
            /// </summary>
            Group = 11,
            /// <summary>
            /// A folder that exists only on the client, so the server never lists it.
            /// </summary>
            Search = 12
        }

        /// <summary>
        /// Extension on FolderType.Type, called as someType.ToIcon(). Personal and Project set
        /// activfolder.png explicitly. Group, Search and any number outside the enum reach default
        /// and keep that initial name too. For example, (Type)12 returns activfolder.png and
        /// (Type)3 returns server.png.
        /// </summary>
        public static string ToIcon(this Type me)
        {
            string iconfilename = "activfolder.png";

            switch (me)
            {
                case Type.Home:
                    iconfilename = "home.png";
                    break;
                case Type.Recent:
                    iconfilename = "recent.png";
                    break;
                case Type.Favourites:
                    iconfilename = "favourite.png";
                    break;
                case Type.Personal:
                    iconfilename = "activfolder.png";
                    break;
                case Type.PersonalRoot:
                    iconfilename = "mydocuments.png";
                    break;
                case Type.ProjectRoot:
                    iconfilename = "server.png";
                    break;
                case Type.Project:
                    iconfilename = "activfolder.png";
                    break;
                case Type.Disabled:
                    iconfilename = "disabledfolder.png";
                    break;
                case Type.Monitored:
                    iconfilename = "monitoredfolder.png";
                    break;
                case Type.Deleted:
                    iconfilename = "deletedfolder.png";
                    break;
                // Reached by Group (11), Search (12) and undefined casts such as (Type)0, all of
                // which keep the initial file name.
                default:
                    break;
            }

            return iconfilename;
        }
    }
}
