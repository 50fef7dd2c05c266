// Stand-in for the tool updater program: what an update plug-in implements, and the
// download it calls.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace JNUpdater
{
    public interface IUpdate
    {
        Task<int> Start(string UpdatePath);
    }
}

namespace JNUpdater.FileManage
{
    public static class Server
    {
        /// <summary>Downloads the link to the path, creating its folder; answers whether it worked.</summary>
        public static async Task<bool> SaveBinary(string link, string path)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    byte[] data = await client.GetByteArrayAsync(link);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                    File.WriteAllBytes(path, data);
                    Console.WriteLine("완료");
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
