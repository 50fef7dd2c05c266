/*
 * Brings the local "lib" and "Plugins" folders under an update root in line with a file list
 * fetched as JSON from an update endpoint. CheckUpdateLib downloads the list and MD5-hashes each
 * listed local file. It passes any file whose hash differs to InstallBinary, which deletes the old
 * copy and saves a fresh one from the file's link. Start runs that check once and prints a result
 * for its code. The return code is -1 for any failure, 0 when at least one file was replaced and 1
 * when nothing needed replacing.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using JNUpdater.FileManage;

using JNUpdater;

namespace ToolJNLocator
{
    public class Update : IUpdate
    {
        /// <summary>
        /// The UPDATE_INFO_URL environment variable, when set, takes precedence over the built-in
        /// endpoint, and it is read again on every access.
        /// </summary>
        private static string HashURL => Environment.GetEnvironmentVariable("UPDATE_INFO_URL") ?? "https://api.tool-updates.example/api/JNUpdateCheck/FileInfo";
        private const string RelativeLibPath = "lib";
        private const string RelativePluginPath = "Plugins";

        /// <summary>
        /// The result begins at 1, drops to 0 on the first mismatched file and becomes -1 if any
        /// install fails. Names rejected by IsInsideFolder are only logged and leave the result
        /// unchanged.
        /// </summary>
        private async Task<int> CheckUpdateLib(string UpdatePath)
        {
            try
            {
                string s;
                using (HttpClient httpClient = new HttpClient())
                {
                    s = await httpClient.GetStringAsync(HashURL);
                }

                if (s == null)
                {
                    Console.WriteLine("에러발생 : AlviDor 서버에 연결할 수 없었습니다.");
                    return -1;
                }



                // If the JSON lacks a Lib or Plugin array, the loop below throws, and the catch
                // block turns that into -1.
                ResModel model = JsonConvert.DeserializeObject<ResModel>(s);

                int res = 1;
                bool failed = false;


                foreach (ResModel.Data file in model.Lib)
                {
                    
                    using(MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                    {
                        StringBuilder strBuilder = new StringBuilder();

                        string path = $"{Path.Combine(UpdatePath, RelativeLibPath)}\\{file.Name}";

                        if (!IsInsideFolder(Path.Combine(UpdatePath, RelativeLibPath), path))
                        {
                            Console.WriteLine($"에러발생 : 잘못된 파일 이름입니다. ({file.Name})");
                            continue;
                        }

                        // A missing local file adds no hex digits, so it is treated as out of date
                        // whenever the server lists a hash for it.
                        if (File.Exists(path))
                        {
                            byte[] hash = md5.ComputeHash(File.ReadAllBytes(path));

                            for (int i = 0; i < hash.Length; i++)
                            {
                                // Each byte becomes two lowercase hex digits, so 0x0A gives "0a"
                                // and the 16-byte MD5 gives 32 characters to compare with the
                                // server's Hash.
                                strBuilder.Append(hash[i].ToString("x2"));
                            }
                        }

                        

                        if (strBuilder.ToString() != file.Hash)
                        {
                            res = 0;
                            // The |= keeps failed true once any install fails, but the loop still
                            // tries every remaining file.
                            failed |= !await InstallBinary(file.Name, path, file.Link);
                        }
                    }
                }

                foreach (ResModel.Data file in model.Plugin)
                {
                    using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                    {
                        StringBuilder strBuilder = new StringBuilder();

                        string path = $"{Path.Combine(UpdatePath, RelativePluginPath)}\\{file.Name}";

                        if (!IsInsideFolder(Path.Combine(UpdatePath, RelativePluginPath), path))
                        {
                            Console.WriteLine($"에러발생 : 잘못된 파일 이름입니다. ({file.Name})");
                            continue;
                        }

                        if (File.Exists(path))
                        {
                            byte[] hash = md5.ComputeHash(File.ReadAllBytes(path));

                            for (int i = 0; i < hash.Length; i++)
                            {
                                strBuilder.Append(hash[i].ToString("x2"));
                            }
                        }


                        if (strBuilder.ToString() != file.Hash)
                        {
                            res = 0;

                            failed |= !await InstallBinary(file.Name, path, file.Link);
                        }
                    }
                }

                // A single failed install outweighs all successful replacements.
                return failed ? -1 : res;
            }
            catch(Exception ex)
            {
                Console.WriteLine("에러발생 : AlviDor 서버에 연결할 수 없었습니다.");
                Console.WriteLine(ex.Message);

                return -1;
            }
        }


        /// <summary>
        /// Both paths are resolved to absolute form first, so "..\x.dll" under "C:\app\lib" becomes
        /// "C:\app\x.dll" and is rejected. The appended separator stops a sibling folder such as
        /// "C:\app\lib2" from passing the prefix test. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// The parameter named UpdatePath here is the full target file path, not the update root.
        /// </summary>
        private async Task<bool> InstallBinary(string name, string UpdatePath, string Link)
        {
            try
            {
                if (File.Exists(UpdatePath))
                {
                    File.Delete(UpdatePath);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                // A locked file is only reported, and the download is still attempted over it.
                Console.WriteLine("에러발생 : 이미 다른 프로세스가 해당 파일을 사용하고 있습니다.");
            }

            Console.Write($"{name} 최신 파일 다운로드 시작... ");

            // Success depends only on the bool that Server.SaveBinary returns.
            if (await Server.SaveBinary(Link, UpdatePath))
            {
                return true;
            }
            else
            {
                Console.WriteLine("에러발생 : Tool다운 서버에 연결할 수 없었습니다.");
                return false;
            }
        }


        public async Task<int> Start(string UpdatePath)
        {

            int res = await CheckUpdateLib(UpdatePath);

            // Any other code prints nothing and is still returned unchanged.
            switch (res)
            {
                case -1:
                {
                    Console.WriteLine("Tool 플러그인 파일 다운로드: 실패");
                    break;
                }

                case 0:
                {
                    Console.WriteLine("Tool 플러그인 파일 다운로드: 성공");
                    break;
                }

                case 1:
                {
                    Console.WriteLine("Tool 플러그인 파일 다운로드: 없음");
                    break;
                }
            }

            return res;
        }




        /// <summary>
        /// Mirrors the update endpoint's JSON: two arrays of entries, each giving a file name
        /// relative to its folder, its expected lowercase MD5 hex and its download link.
        /// </summary>
        private class ResModel
        {
            public List<ResModel.Data> Plugin { get; set; }
            public List<ResModel.Data> Lib { get; set; }

            public class Data
            {
                public string Name { get; set; }
                public string Hash { get; set; }
                public string Link { get; set; }
            }
        }
    }
}
