/*
 * global:: is needed because the class below is also named FileShredder and would hide the
 * namespace of that name. DeleteFile converts ShredType to a FileDestoyer destruction type and
 * calls the shared FileDestoyer instance.
 */
using global::FileShredder;

namespace GVSecurity
{
    /// <summary>
    /// Deletes plaintext copies of files through the FileShredder part's FileDestoyer.
    /// </summary>
    public static class FileShredder
    {
        public enum ShredType
        {
            Once,
            Fast,
            Normal,
            Safe,
            SevenPassShred
        }

        public static FileDestoyer.DestroyResult DeleteFile(string path, ShredType shredType = ShredType.Normal)
        {
            return FileDestoyer.Instance.Destroy(path, ToDestructionType(shredType));
        }

        /// <summary>
        /// Once gives StandardDelete and Fast gives FastShred. Normal, Safe and SevenPassShred all
        /// fall to DeepShred, as does DeleteFile's default argument.
        /// </summary>
        private static FileDestoyer.DestructionType ToDestructionType(ShredType shredType)
        {
            switch (shredType)
            {
                case ShredType.Once:
                    return FileDestoyer.DestructionType.StandardDelete;
                case ShredType.Fast:
                    return FileDestoyer.DestructionType.FastShred;
                default:
                    return FileDestoyer.DestructionType.DeepShred;
            }
        }
    }
}
