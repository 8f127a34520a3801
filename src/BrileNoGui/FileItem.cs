/*
 * One hashed file row: its name, hash and whether signing includes it.
 */
namespace BrileNoGui
{
    class FileItem
    {

        public string FileName { get; set; }
        public bool Include { get; set; }
        public string Hash { get; set; }
    }
}
