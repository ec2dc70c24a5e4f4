/*
 * Writes mesh lists as compact camel-case JSON with enums as names, deletes folders recursively,
 * and creates uniquely named temporary directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Symedor.Shared.Models;

namespace Symedor.Shared
{
    public static class FileUtils
    {
        /// <summary>
        /// FileMode.Create truncates any existing file, and WriteLine adds a trailing newline after
        /// the JSON. Reference loops are skipped instead of throwing.
        /// </summary>
        public static void WriteJson(List<SymedorMesh> faceMeshes, string fullPath)
        {
            using (StreamWriter sw = new StreamWriter(new FileStream(fullPath, FileMode.Create)))
            {
                string json = JsonConvert.SerializeObject(faceMeshes, Formatting.None, new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Converters = new List<JsonConverter> { new StringEnumConverter() },
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                sw.WriteLine(json);
                sw.Close();
            }
        }

        /// <summary>
        /// A missing folder is a no-op. Any deletion error is written to the console and swallowed,
        /// so callers never see it.
        /// </summary>
        public static void DeleteFolder(string tmpFolder)
        {
            if (Directory.Exists(tmpFolder))
            {
                try
                {
                    Directory.Delete(tmpFolder, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Failed Delete folder [{tmpFolder}]:{e.Message}");
                }
            }
        }

        /// <summary>
        /// Uses a random name under the system temp path. CreateDirectory also succeeds if that
        /// directory already exists.
        /// </summary>
        public static string GetTemporaryDirectory()
        {
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }
    }
}
