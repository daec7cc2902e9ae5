/*
 * Builds Google Analytics hits from key/value data points and posts them over HTTP, either one hit
 * at a time or queued and sent in batches. A single shared instance holds the tracking ids, a
 * client id and a device id, each hashed with SHA-256. GetEventDictionary produces the data
 * points. GetRawBodyData turns them into one or two form-style bodies. TrackEvent or SendDataPoint
 * post those bodies right away. PushEvent instead queues them in batchBody, and SendPushedEvent
 * drains that queue. The queue is shared between callers and guarded by locking the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;

namespace CommonLib
{
    #region Google Analytics SDK Class

    public class GAInsights
    {
        // Google Analytics server, the environment variable GA_SERVER overrides it
        private static readonly string gaServer = Environment.GetEnvironmentVariable("GA_SERVER") ?? @"https://www.google-analytics.com";

        // Google Analytics
        private static readonly string gaAddress = gaServer + "/collect";

        // Google Analytics Batch Mode
        private static readonly string gaBatchAddress = gaServer + "/batch";

        /// <summary>
        /// Only Event is used in this class: it is lower-cased to "event" for the "t" data point.
        /// </summary>
        public enum HitType { PageView, ScreenView, Event, Transaction, Item, Social, Exception, Timing};

        /// <summary>
        /// Compared against the string's character count, and checked per hit in PushEvent.
        /// </summary>
        private static readonly int MAX_SIZE_OF_SINGLE_PAYLOAD = 8192;

        /// <summary>
        /// Limit on a whole batch body, counting each hit plus its trailing newline.
        /// </summary>
        private static readonly int MAX_SIZE_OF_ALL_PAYLOAD = 16384;

        private static readonly int MAX_BATCH_COUNT = 20;

        /// <summary>
        /// Protocol version, always set to "1" by the constructor.
        /// </summary>
        private string v;

        private string tid1; // primary tracking id

        private string tid2; // secondary tracking id, optional

        private string cid; // Client Id

        private string did; // device Id

        private string appName;

        private string appVersion;

        /// <summary>
        /// Static and overwritten by every constructor call; GetClientId and GetDeviceId hash it,
        /// so it must be set before they run.
        /// </summary>
        private static string deviceName;

        /// <summary>
        /// Queued hit bodies, one per entry. They are read and trimmed only under lock(this), so
        /// PushEvent, SendBatchBody and SendPushedEvent do not interleave.
        /// </summary>
        private List<string> batchBody = new List<string>();

        private static GAInsights mGA = null;

        /// <summary>
        /// Returns the one shared instance. Only the first call's arguments are used; later calls
        /// return that same object whatever they pass.
        /// </summary>
        public static GAInsights GetGAInsights(string trackId, string appName, string appVersion, string trackIdExt = null, string cid=null)
        {
            if (mGA == null)
            {
                mGA = new GAInsights(trackId, appName, appVersion, trackIdExt, cid);
            }

            return mGA;
        }

        /// <summary>
        /// initial function, two tracking id for the same application
        /// </summary>
        /// <param name="trackId">primary tracking id</param>
        /// <param name="appName">application name</param>
        /// <param name="appVersion">application version</param>
        /// <param name="trackIdExt">optional. Application own tracking id</param>
        internal GAInsights(string trackId, string appName, string appVersion, string trackIdExt, string cid)
        {
            // Must come before GetClientId and GetDeviceId below, which hash deviceName.
            deviceName = Dns.GetHostEntry("LocalHost").HostName;

            if (cid == null)
            {
                this.cid = GetClientId();
            }
            else
            {
                this.cid = cid;
            }

            // trackId must not be null, because Trim is called on it directly.
            this.tid1 = trackId.Trim();

            // A non-null tid2 switches the class into dual-tracking mode, which changes
            // GetRawBodyData and makes PushEvent throw.
            if (trackIdExt != null)
            {
                this.tid2 = trackIdExt.Trim();
            }

            this.did = GetDeviceId();

            this.appName = appName;

            this.appVersion = appVersion;

            this.v = "1";
        }

        /// <summary>
        /// Generate Event type dictionary values for other methods. does NOT verify input values are valud.
        /// </summary>
        /// <param name="eventCategory">required, event category</param>
        /// <param name="eventAction">required, event action</param>
        /// <param name="eventLabel">optional, event label</param>
        /// <param name="eventValue">optional, event value</param>
        /// <returns>Dictionary</returns>
        public IDictionary<string, string> GetEventDictionary(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null)
        {
            // Returns null rather than throwing when category or action is null or blank. A null
            // result passed on to GetRawBodyData then raises ArgumentException.
            if (eventCategory == null || eventCategory.Trim().Length <= 0 || eventAction == null || eventAction.Trim().Length <= 0)
            {
                return null;
            }

            IDictionary<string, string> datapoints = new Dictionary<string, string>();

            datapoints["t"] = GAInsights.HitType.Event.ToString().ToLower();
            datapoints["ec"] = eventCategory.Trim();
            datapoints["ea"] = eventAction.Trim();

            // Blank optional values are left out entirely instead of being sent as empty
            // parameters.
            if (eventLabel != null && eventLabel.Trim().Length > 0)
            {
                datapoints["el"] = eventLabel.Trim();
            }

            if (eventValue != null && eventValue.Trim().Length > 0)
            {
                datapoints["ev"] = eventValue.Trim();
            }

            // Find user language from OS
            String cultureName = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // and user's home region
            String region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // Language and region come from the current thread's UI culture and the machine's
            // region, not from caller input.
            datapoints["ul"] = cultureName;
            datapoints["geoid"] = region;

            return datapoints;
        }


        /// <summary>
        /// Push the event data to a memory queue. the event will not be triggered until SendEvent triggered
        /// </summary>
        /// <param name="datapoints">use this method to generate datapoints first: GetEventDictionary</param>
        public void PushEvent(IDictionary<string, string> datapoints)
        {
            // Batching only handles a single body per hit, so the second body built in dual mode
            // could not be queued.
            if (this.tid2 != null)
            {
                throw new ArgumentException("Found 2 tid, Batch mode doesn't support data blend");
            }

            var data = GetRawBodyData(datapoints);

            string eventData = data[0];

            string payload = "";

            // For example, a 9000-character body is rejected here. Because of this cap, every
            // queued entry plus its newline stays under MAX_SIZE_OF_ALL_PAYLOAD.
            if (eventData.Count() > MAX_SIZE_OF_SINGLE_PAYLOAD)
            {
                throw new ArgumentException("No single hit payload can be greater than 8K bytes.");
            }

            lock (this)
            {
                batchBody.Add(eventData);

                // A send is attempted only once 20 entries are waiting. Below that, the hit just
                // stays queued until a later push or SendPushedEvent.
                if (batchBody.Count() >= MAX_BATCH_COUNT)
                {
                    int count = 0;

                    // Joins the oldest entries into newline-separated lines. It stops before the
                    // body would pass 16384 characters or once 20 lines are taken, and count
                    // records how many went in.
                    foreach (var body in batchBody)
                    {
                        eventData = payload + body + "\n";
                        if (eventData.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        else
                        {
                            count++;
                            payload = eventData;
                        }

                        if (count >= GAInsights.MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }

                    try
                    {
                        // Entries are removed only after an OK response. On failure or an
                        // exception they stay queued, so the next push or SendPushedEvent tries
                        // them again.
                        if (HttpPost(gaBatchAddress, payload, 10000) == HttpStatusCode.OK)
                        {
                            // if send successfully, clear the batch list
                            batchBody.RemoveRange(0, count);
                        }
                    }
                    catch (Exception)
                    {
                        // this function doesn't pop out exception, as this is a puch function and does NOT implement retry mechanism
                    }
                }
            }
        }

        /// <summary>
        /// Send all pushed events that are not sent yet.
        /// </summary>
        /// <param name="retry">retry 3 times if exception happens. this doesn't apply to WebException</param>
        /// <returns>exception message in string, empty indicates succeeded</returns>
        public string SendPushedEvent(int retry = 3)
        {
            // Stays empty if retry is 0 or below. In that case nothing is sent, but the queue is
            // still cleared below.
            string message = string.Empty;

            for (int i = 0; i < retry; i++)
            {
                try
                {
                    // A non-OK status without an exception just moves on to the next attempt and
                    // keeps the last exception message, which may be empty.
                    if (SendBatchBody() == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException e)
                {
                    message = e.Message;

                    // will not retry if protocol error detected
                    // will continue to retry if timeout
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    message = e.Message;
                    break;
                }
            }

            // Clear the batch body whatever succeeded or not
            lock (this)
            {
                // Whatever was not sent is dropped here, so a failed flush loses those hits.
                batchBody.Clear();
            }

            return message;
        }

        /// <summary>
        /// Internal function. Let push to handle lock.
        /// </summary>
        /// <returns></returns>
        private HttpStatusCode SendBatchBody()
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;

            lock (this)
            {
                // Sends chunk after chunk until the queue is empty. Each hit is at most 8192
                // characters, so the first line always fits, count is at least 1 and every pass
                // shrinks the queue. Example: 25 entries of 1000 characters each go out as 16
                // lines (16016 characters), then 9.
                while (batchBody.Count() > 0)
                {
                    int count = 0;
                    string eventData = "";
                    string payload = "";

                    foreach (var body in batchBody)
                    {
                        eventData = payload + body + "\n";
                        if (eventData.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        else
                        {
                            count++;
                            payload = eventData;
                        }

                        if (count >= GAInsights.MAX_BATCH_COUNT)
                        {
                            break;
                        }
                    }

                    statusCode = HttpPost(gaBatchAddress, payload, 10000);

                    // Stops at the first non-OK status and leaves that chunk and everything after
                    // it queued.
                    if (statusCode != HttpStatusCode.OK)
                    {
                        break;
                    }

                    // if send successfully, clear the batch list
                    batchBody.RemoveRange(0, count);
                }
            }

            return statusCode;
        }

        /// <summary>
        /// invoke GetRawBody first to get the body, and then send the request
        /// </summary>
        /// <param name="datapoints">use GetDictionary to get the datapoint</param>
        /// <param name="timeout">timeout value in millisecond, default 10 seconds</param>
        /// <returns>status code of httppost</returns>
        public HttpStatusCode TrackEvent(IDictionary<string, string> datapoints, int timeout=10000)
        {
            var data = GetRawBodyData(datapoints);

            HttpStatusCode statusCode = HttpStatusCode.OK;

            // result[1] is null unless a second tracking id is set, so a single-id hit makes one
            // post. With two ids, the second post happens only if the first returns OK.
            foreach (string eventData in data)
            {
                if (eventData == null)
                {
                    continue;
                }

                statusCode = HttpPost(gaAddress, eventData, timeout);

                if (statusCode != HttpStatusCode.OK)
                {
                    break;
                }
            }

            return statusCode;
        }
            
        /// <summary>
        /// Generate dictionary values to format data points to REST API format
        /// </summary>
        /// <param name="datapoints"></param>
        /// <returns></returns>
        public string[] GetRawBodyData(IDictionary<string, string> datapoints)
        {
            // Checks for keys only: values are not checked, so GetEventDictionary's output always
            // passes.
            if (datapoints == null || 
                !datapoints.ContainsKey("t") || 
                !datapoints.ContainsKey("ec") || 
                !datapoints.ContainsKey("ea"))
            {
                throw new ArgumentException("Doesn't contains all of the required parameters");
            }

            // Replaces the instance-wide client id for this hit and for every later hit. The key
            // is also removed from the caller's dictionary, so it is never sent as a parameter.
            if (datapoints.ContainsKey("username"))
            {
                this.cid = GetClientId(datapoints["username"]);
                datapoints.Remove("username");
            }

            // Data Blending
            StringBuilder trackIdData1 = new StringBuilder();
            // Every body starts with version, tracking id, client id, app name and app version,
            // e.g. "v=1&tid=T1&cid=<hash>&an=App&av=1.0".
            trackIdData1.Append("v=");
            trackIdData1.Append(this.v);
            trackIdData1.Append("&tid=");
            trackIdData1.Append(this.tid1);

            trackIdData1.Append("&cid=");
            trackIdData1.Append(this.cid);

            trackIdData1.Append("&an=");
            trackIdData1.Append(this.appName);

            trackIdData1.Append("&av=");
            trackIdData1.Append(this.appVersion);

            StringBuilder trackIdData2 = new StringBuilder();

            if (this.tid2 != null)
            {
                trackIdData2.Append("v=");
                trackIdData2.Append(this.v);

                trackIdData2.Append("&tid=");
                trackIdData2.Append(this.tid2);

                trackIdData2.Append("&cid=");
                trackIdData2.Append(this.cid);

                trackIdData2.Append("&an=");
                trackIdData2.Append(this.appName);

                trackIdData2.Append("&av=");
                trackIdData2.Append(this.appVersion);

                // Only the second body carries the device id as "ci". Both bodies carry the client
                // id as custom dimension 20, which links the two streams.
                trackIdData2.Append("&ci=");
                trackIdData2.Append(this.did);

                trackIdData2.Append("&cd20=");
                trackIdData2.Append(this.cid);

                trackIdData1.Append("&cd20=");
                trackIdData1.Append(this.cid);
            }

            foreach (KeyValuePair<string, string> kv in datapoints)
            {
                // Values are appended without URL encoding, so these two separators are rejected
                // to keep each key=value pair intact. The check runs on the key and value joined,
                // so either one containing them throws.
                if ((kv.Key + kv.Value).Contains("&") || (kv.Key + kv.Value).Contains("="))
                {
                    throw new ArgumentException("Datapoint name and datapoint value can't contain & and =");
                }

                // for single track id
                if (this.tid2 == null)
                {
                    trackIdData1.Append("&");
                    trackIdData1.Append(kv.Key);
                    trackIdData1.Append("=");
                    trackIdData1.Append(kv.Value);
                }
                else // for dual track id
                {
                    // In dual mode, custom dimensions and metrics go only to the primary id.
                    if (kv.Key.StartsWith("cd") || kv.Key.StartsWith("cm"))
                    {
                        trackIdData1.Append("&");
                        trackIdData1.Append(kv.Key);
                        trackIdData1.Append("=");
                        trackIdData1.Append(kv.Value);
                    }
                    else if (kv.Key.StartsWith("extcd"))
                    {
                        trackIdData2.Append("&");
                        // Strips the "ext" prefix, so "extcd5" is sent to the secondary id as
                        // "cd5". Any other key goes to both bodies.
                        trackIdData2.Append(kv.Key.Substring(3));
                        trackIdData2.Append("=");
                        trackIdData2.Append(kv.Value);
                    }
                    else
                    {
                        trackIdData1.Append("&");
                        trackIdData1.Append(kv.Key);
                        trackIdData1.Append("=");
                        trackIdData1.Append(kv.Value);

                        trackIdData2.Append("&");
                        trackIdData2.Append(kv.Key);
                        trackIdData2.Append("=");
                        trackIdData2.Append(kv.Value);
                    }
                }
            }

            string[] result = new string[2];
            result[0] = trackIdData1.ToString();

            if (this.tid2 != null)
            {
                result[1] = trackIdData2.ToString();
            }

            return result;
        }

        internal virtual HttpStatusCode HttpPost(string address, string data, int timeout=10000)
        {
            HttpWebRequest request = WebRequest.Create(new Uri(address)) as HttpWebRequest;
            request.Method = "POST";

            // Zero or negative leaves the request's default timeout in place.
            if (timeout > 0)
            {
                request.Timeout = timeout;
            }

            HttpStatusCode statusCode;
            using (var stream = request.GetRequestStream())
            {
                // The body is sent as UTF-8 bytes, with no content type set on the request.
                byte[] bodyArrary = Encoding.UTF8.GetBytes(data);
                stream.Write(bodyArrary, 0, bodyArrary.Length);
            }

            // HttpWebRequest raises a WebException with ProtocolError for error statuses instead
            // of returning them. That exception is what the retry loops test for.
            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            statusCode = response.StatusCode;

            response.Close();

            return statusCode;
        }


        /// <summary>
        /// Generates the client id from the current Windows user and the device name.
        /// </summary>
        public virtual string GetClientId()
        {
            // The Windows account name joined with the host name, hashed to 64 lowercase hex
            // characters, so the raw names are never sent.
            string myClientId = WindowsIdentity.GetCurrent().Name + deviceName;

            myClientId = sha256_hash(myClientId);

            return myClientId;
        }

        public virtual string GetClientId(string username)
        {
            // Same scheme as the parameterless overload, but with a given user name in place of
            // the Windows account.
            username += deviceName;

            username = sha256_hash(username);

            return username;
        }

        public virtual string GetDeviceId()
        {
            return sha256_hash(deviceName);
        }

        private string sha256_hash(string value)
        {
            using (SHA256 hash = SHA256.Create())
            {
                // Each hash byte becomes two lowercase hex digits, e.g. 0x0a gives "0a".
                return String.Concat(hash
                  .ComputeHash(Encoding.UTF8.GetBytes(value))
                  .Select(item => item.ToString("x2")));
            }
        }

        /// <summary>
        /// Posts one hit at once, with up to retry attempts. It returns an empty string on success,
        /// otherwise the last exception message. In dual mode each attempt posts both bodies again,
        /// so a primary hit that already succeeded is sent again when only the secondary failed.
        /// </summary>
        public string SendDataPoint(IDictionary<string, string> kv, int retry = 3)
        {
            string message = string.Empty;

            for (int i = 0; i < retry; i++)
            {
                try
                {
                    HttpStatusCode statusCode = TrackEvent(kv, 10000);

                    if (statusCode == HttpStatusCode.OK)
                    {
                        return string.Empty;
                    }
                }
                catch (WebException e)
                {
                    message = e.Message;

                    // will not retry if protocol error detected
                    // will continue to retry if timeout
                    if (e.Status == WebExceptionStatus.ProtocolError)
                    {
                        break;
                    }

                }
                catch (Exception e)
                {
                    // Non-web exceptions, such as ArgumentException from GetRawBodyData, would
                    // repeat on every attempt, so the loop stops at once.
                    message = e.Message;
                    break;
                }
            }

            return message;
        }
    }

    #endregion
}
