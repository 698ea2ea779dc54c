/*
 * Data holder for a product name, its latest version and its download URL.
 */
namespace MovieMaker.Models.WebConfig
{
    public class UpdateInfo
    {
        public string Name { get; set; }
        public string LatestVersion { get; set; }
        public string DownLoadUrl { get; set; }
    }
}
