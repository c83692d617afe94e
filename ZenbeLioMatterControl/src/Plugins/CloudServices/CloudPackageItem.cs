/*
 * One file entry in a package manifest: display name, file name and file extension.
 */
namespace ZenbeLio.MatterControl.Plugins.CloudServices
{
    public class CloudPackageItem
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
    }
}
