/*
 * Looks up the vendor name for a MAC address through the public macvendors.com API and returns the
 * response body as text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace LanreTra
{
    public class MacAddressLookup
    {
        private const string ApiUrl = "https://api.macvendors.com/";

        /// <summary>
        /// Any non-2xx status or request failure surfaces as one Exception whose message nests the
        /// inner one, for example "Error fetching manufacturer data: Error fetching manufacturer
        /// data: NotFound".
        /// </summary>
        public async Task<string> GetManufacturerAsync(string macAddress)
        {
            using (HttpClient httpClient = new HttpClient())

            {

                try
                {
                    HttpResponseMessage response = await httpClient.GetAsync(ApiUrl + macAddress);
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        throw new Exception($"Error fetching manufacturer data: {response.StatusCode}");
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error fetching manufacturer data: " + ex.Message);
                }
            }
        }
    }
}
