/*
 * Reads catalog JSON files from the local data folder and prints them, and runs a signed-URL
 * download through an authenticated GET session. getCatalogV2 fills the catalogV2 field that
 * printCatalogV2 reads, so a successful getCatalogV2 call must come first. The component, package
 * and product readers each load <TalvavanData>/catalog/<kind>/<name>.json and turn a missing file
 * or a read or parse error into an empty result. The download runs downloadPackage, then
 * GetSignedURL, then SendGetRequest, and downloadPackage and SendGetRequest each read the access
 * token from the token file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using JaldaTro;

namespace Talvavan.BRIVETOR
{
    public class CatalogV2Test
    {
        BRIVETORCatalogV2.CatalogV2 catalogV2;

        /// <summary>
        /// Returns null, after printing a message, when the catalog file is absent or cannot be
        /// read or parsed; on success the result is also kept in catalogV2.
        /// </summary>
        public BRIVETORCatalogV2.CatalogV2 getCatalogV2()
        {
            try
            {
                if (!File.Exists(Constants.LinuxCatalogFile))
                {
                    Console.WriteLine("Catalog is not available, Please refresh from QPM");
                    return null;
                }

                string jsonString = File.ReadAllText(Constants.LinuxCatalogFile);
                catalogV2 = Json.Deserialize<BRIVETORCatalogV2.CatalogV2>(jsonString);
                return catalogV2;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading catalog:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike GetComponent, this returns an empty string rather than null when the file is
        /// missing or unreadable, so failure shows up as "". Example: "abc" reads
        /// &lt;TalvavanData&gt;/catalog/component/abc.json and returns its id field.
        /// </summary>
        public string getComponentIdByName(string componentName)
        {
            string ComponentFile = Path.Combine(Constants.TalvavanData, "catalog", "component", componentName + ".json");

            if (!File.Exists(ComponentFile))
            {
                return "";
            }

            try
            {
                string jsonString = File.ReadAllText(ComponentFile);
                string id = Json.Deserialize<BRIVETORCatalogV2.ComponentV2>(jsonString).id;
                return id;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Component details:" + ex.Message);
                return "";
            }

        }

        public BRIVETORCatalogV2.ComponentV2 GetComponent(string componentName)
        {
            string ComponentFile = Path.Combine(Constants.TalvavanData, "catalog", "component", componentName + ".json");

            if (!File.Exists(ComponentFile))
            {
                return null;
            }

            try
            {
                string jsonString = File.ReadAllText(ComponentFile);
                BRIVETORCatalogV2.ComponentV2 _component = Json.Deserialize<BRIVETORCatalogV2.ComponentV2>(jsonString);
                return _component;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Component details:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up by package id rather than by name; null means the file is missing or failed to
        /// read or parse.
        /// </summary>
        public BRIVETORCatalogV2.PackageV2 GetPackage(string packageId)
        {
            string PackageFile = Path.Combine(Constants.TalvavanData, "catalog", "package", packageId + ".json");

            if (!File.Exists(PackageFile))
            {
                return null;
            }

            try
            {
                string jsonString = File.ReadAllText(PackageFile);
                BRIVETORCatalogV2.PackageV2 _package = Json.Deserialize<BRIVETORCatalogV2.PackageV2>(jsonString);
                return _package;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Package details:" + ex.Message);
                return null;
            }
        }

        public BRIVETORCatalogV2.ProductV2 GetProduct(string productId)
        {
            string ProductFile = Path.Combine(Constants.TalvavanData, "catalog", "product", productId + ".json");

            if (!File.Exists(ProductFile))
            {
                return null;
            }

            try
            {
                string jsonString = File.ReadAllText(ProductFile);
                BRIVETORCatalogV2.ProductV2 _product = Json.Deserialize<BRIVETORCatalogV2.ProductV2>(jsonString);
                return _product;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Product details:" + ex.Message);
                return null;
            }
        }

        private string getAccessToken()
        {
            try
            {
                return File.ReadAllText(Constants.TokenFile).Trim('\n').Trim();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Token file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Prints the catalog version, then each product suite with its product ids, then the
        /// products and shared packages with their etags.
        /// </summary>
        public void printCatalogV2()
        {
            Console.WriteLine("=======================================================");
            Console.WriteLine("===================== Catalog =========================");
            Console.WriteLine($"version:{catalogV2.version} last Changed:{catalogV2.lastChanged}");

            Console.WriteLine("=================== ProductSuites =====================");
            foreach (BRIVETORCatalogV2.CatalogV2ProductSuite suite in catalogV2.productSuites)
            {
                Console.WriteLine($"Display Name:{suite.displayName} ID:{suite.id} Name:{suite.name}");
                foreach (string product in suite.products)
                {
                    Console.WriteLine($"Product:{product}");
                }
            }

            Console.WriteLine("===================== Products ========================");
            foreach (BRIVETORCatalogV2.CatalogV2Product product in catalogV2.products)
            {
                Console.WriteLine($"productID:{product.id} etag:{product.etag}");
            }

            Console.WriteLine("================== Shared Packages ====================");
            foreach (BRIVETORCatalogV2.CatalogV2SharedPackage sharedPackage in catalogV2.sharedPackages)
            {
                Console.WriteLine($"SharedPackageID:{sharedPackage.id} componentType:{sharedPackage.componentType} etag:{sharedPackage.etag}");
            }
            Console.WriteLine("=======================================================");
        }

        /// <summary>
        /// Fetches a direct, non-CDN signed URL, then downloads it to a new temporary file;
        /// failures are printed and never thrown, and remove the temporary file.
        /// </summary>
        public void downloadPackage()
        {
            string targetFile = null;
            try
            {
                // GetTempFileName creates an empty file on disk, which is why both failure paths
                // below delete it.
                targetFile = Path.GetTempFileName();
                string accessToken = getAccessToken();
                string tokenId = "f95b2de4-600d-11ea-b4c2-029c63047e30";
                Console.WriteLine("downloadPackage: Using Access Token:" + (string.IsNullOrEmpty(accessToken) ? "<none>" : "<hidden>"));
                // Result blocks this thread until the async lookup finishes. GetSignedURL reports
                // failure as "" or "NoConnection", and that string is handed to Network.Download
                // unchanged.
                string firebaseToken = Task.Run(() => GetSignedURL(tokenId, false)).Result;

                var watch = System.Diagnostics.Stopwatch.StartNew();

                // The access token is passed along with the URL. On a false return the temp file
                // is removed before leaving.
                if (!Network.Download(firebaseToken, targetFile, accessToken))
                {
                    Console.WriteLine("  Error downloading file!");
                    File.Delete(targetFile);
                    return;
                }

                watch.Stop();
                Console.WriteLine($"File was downloaded to {targetFile}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in downloadPackage: " + ex.Message);
                if (targetFile != null)
                    File.Delete(targetFile);
            }
        }

        /// <summary>
        /// The route is "download/&lt;id&gt;" or, when useCDN is false,
        /// "download/direct/&lt;id&gt;". A valid response returns its body text, and the text
        /// "Failed sending request" maps to "NoConnection". Anything else ends in the empty string,
        /// including a null response from SendGetRequest, which throws on access and is caught.
        /// </summary>
        public async Task<string> GetSignedURL(string tokenID, bool useCDN = true)
        {
            try
            {
                string DownloadToken = (useCDN) ? "download" : "download/direct";
                SessionResponse response = await SendGetRequest(DownloadToken + "/" + tokenID);
                if (response.IsValidResponse)
                {
                    return response.respStr;
                }
            
                if (response.respStr.Equals("Failed sending request"))
                {
                    return "NoConnection";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception occurred in GetSignedURL" + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Each call builds a new SessionManager carrying the token read afresh from the token
        /// file. Every response that is neither unauthorized nor unavailable goes to the last
        /// branch and is logged with its code and text. If an exception is thrown before the
        /// request returns, the method returns null.
        /// </summary>
        public async Task<SessionResponse> SendGetRequest(string command)
        {
            SessionResponse response = null;

            string accessToken = getAccessToken();
            Console.WriteLine("SendGetRequest: Using Access Token:" + (string.IsNullOrEmpty(accessToken) ? "<none>" : "<hidden>"));

            try
            {
                SessionManager session = new SessionManager();
                session.SetAccessToken(accessToken);

                response = await session.SendGetReq(command);
                if (response.IsUnauthorized)
                {
                    Console.WriteLine("New Oauth token required");
                }
                else if (response.IsServiceUnavailable)
                {
                    Console.WriteLine("Connection failure");
                }
                else
                {
                    Console.WriteLine($"SendGetRequest '{command}' error {response.respCode}: {response.respStr}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception in SendGetRequest('{command}'): " + ex.Message);
            }
            return response;
        }

    }
}
