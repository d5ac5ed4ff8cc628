using System.Diagnostics;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

namespace OpenGLBrickPile.global.Section.Api
{
    /// <summary>
    /// The asset web API (web models and their textures) and the toolbox page. The addresses come
    /// from the settings BRICKPILE_ASSET_API and BRICKPILE_TOOLBOX_URL.
    /// </summary>
    class API
    {
        static string assetApi => Environment.GetEnvironmentVariable("BRICKPILE_ASSET_API") ?? "https://api.brick-hill.com";
        static string toolboxPage => Environment.GetEnvironmentVariable("BRICKPILE_TOOLBOX_URL");
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// The web model's mesh as OBJ text starting with a "#" line, or "" when it cannot be had.
        /// Each id is fetched once.
        /// </summary>
        public static string getHttpObjProperties(string id)
        {
            if (objRepo.HttpRepository.TryGetValue(id, out string cached))
            {
                return cached;
            }
            string obj = "";
            try
            {
                string mesh = (string)FetchJsonDataFromUrl(assetApi + "/v1/assets/getPoly/1/" + id)[0]["mesh"];
                obj = "# Web model " + id + "\n" + DownloadAndReadFileAsync(assetApi + "/v1/assets/get/" + mesh.Replace("asset://", "")).Result;
            }
            catch
            {
            }
            objRepo.HttpRepository[id] = obj;
            return obj;
        }

        /// <summary>The bytes of the asset's texture image.</summary>
        public static byte[] GetTexture(string id)
        {
            string texture = (string)FetchJsonDataFromUrl(assetApi + "/v1/assets/getPoly/1/" + id)[0]["texture"];
            return client.GetByteArrayAsync(assetApi + "/v1/assets/get/" + texture.Replace("asset://", "")).Result;
        }

        public static bool IsWifiConnected()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static void openToolbox()
        {
            if (string.IsNullOrEmpty(toolboxPage))
            {
                Console.WriteLine("No toolbox page is set (BRICKPILE_TOOLBOX_URL)");
                return;
            }
            Process.Start(new ProcessStartInfo(toolboxPage) { UseShellExecute = true });
        }

        public static JToken FetchJsonDataFromUrl(string url)
        {
            return JToken.Parse(client.GetStringAsync(url).Result);
        }

        public static Task<string> DownloadAndReadFileAsync(string url)
        {
            return client.GetStringAsync(url);
        }
    }
}
