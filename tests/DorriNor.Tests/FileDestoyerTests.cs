/*
 * Checks that FileDestoyer.Destroy removes an existing file with DeepShred and returns OK. A
 * second call on the same path returns FileDoesNotExist and does not throw.
 */
using System.IO;
using FileShredder;
using Xunit;

namespace DorriNor.Tests
{
    public class FileDestoyerTests
    {
        [Fact]
        public void DestroyDeletesAFileAndReportsAMissingOne()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "secret");

            Assert.Equal(FileDestoyer.DestroyResult.OK, FileDestoyer.Instance.Destroy(path, FileDestoyer.DestructionType.DeepShred));
            Assert.False(File.Exists(path));
            Assert.Equal(FileDestoyer.DestroyResult.FileDoesNotExist, FileDestoyer.Instance.Destroy(path, FileDestoyer.DestructionType.StandardDelete));
        }
    }
}
