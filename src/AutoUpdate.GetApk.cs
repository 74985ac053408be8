using System;
using System.Json;
using System.Net.Http;

namespace BVDeviceMonitor.Droid
{
    public partial class AutoUpdate
    {
        /// <summary>
        /// 从更新服务器获取最新版本信息,无应答时返回null
        /// </summary>
        public JsonObject GetApk()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    return JsonValue.Parse(client.GetStringAsync(HttpHelper.strApiUrl + "api/GetApk").Result) as JsonObject;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
