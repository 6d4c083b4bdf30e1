// Stand-in for an outside cloud file-storage client: this host registers it but calls none of its
// members.
namespace Selriren.Cms.FileStoreage.AliyunOss
{
    public class AliyunOssClient
    {
    }
}
