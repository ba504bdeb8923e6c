/*
 * Asks a web service whether a newer engine build exists and, if one is offered, downloads and
 * runs its installer. Start sends the check asynchronously. OnWebRequestResult handles both
 * completions, tells them apart by which field holds the finished request, and chains the download
 * after the check. Each field is cleared when its stage ends, so while either is set Start refuses
 * a new run and Stop can abort what is pending.
 */
using System;
using System.Net;
using System.Xml;
using System.IO;
using cdscommon;

namespace Jalvatro
{
    class WrapiEngineUpdater
    {
        public delegate void WrapiEngineUpdatedDelegate();
        /// <summary>
        /// Raised only after the downloaded installer has started and exited, on the thread running
        /// the download callback.
        /// </summary>
        public WrapiEngineUpdatedDelegate OnWrapiEngineUpdated;

        private const String WrapiProductCode = "{2086525B-571A-4EDB-A734-24C25BE5177B}";
        private const String UpdateUrlFormat = "http://update.example/GetMessages.asp?K=Z&L=&P={0}&R={1}&log=0&v=ISUA%204.10&xml=YES";

        private HttpWebRequest m_updateRequest;
        private HttpWebRequest m_downloadRequest;

        public WrapiEngineUpdater()
        {
        }

        /// <summary>
        /// currentVersion is inserted as is into the query string, next to the product code.
        /// </summary>
        public void Start(String currentVersion)
        {
            using (cdslog.cdsLogScope.CurrentLogScope)
            {
                if (m_updateRequest != null || m_downloadRequest != null)
                {
                    cdslog.cdsout.LogInfo("already in progress - skipping");
                    return;
                }

                String url = String.Format(UpdateUrlFormat, WrapiProductCode, currentVersion);
                m_updateRequest = (HttpWebRequest)WebRequest.Create(url);
                m_updateRequest.UserAgent = "ISUA 4.10";
                m_updateRequest.BeginGetResponse(OnWebRequestResult, m_updateRequest);
            }
        }

        public void Stop()
        {
            // The fields are cleared before aborting, so the callbacks that Abort triggers match
            // neither field and are ignored.
            WebRequest updateRequest =  m_updateRequest;
            WebRequest downloadRequest = m_downloadRequest;
            m_updateRequest = null;
            m_downloadRequest = null;
            if (updateRequest != null)
                updateRequest.Abort();

            if (downloadRequest != null)
                downloadRequest.Abort();
        }

        private void OnWebRequestResult(IAsyncResult result)
        {

            using (cdslog.cdsLogScope.CurrentLogScope)
            {
                // Which request finished is found by comparing AsyncState, by reference, with the
                // two fields; each request was passed as state when it began.
                if (result.IsCompleted)
                {
                    cdslog.cdsout.LogInfo("completed");

                    if (result.AsyncState == m_updateRequest)
                    {
                        cdslog.cdsout.LogInfo("update request completed");
                        try
                        {
                            String downloadUrl = GetUpdateRequestDownloadURL();
                            if (downloadUrl != null)
                            {
                                cdslog.cdsout.LogInfo("download url = {0}", downloadUrl);

                                // m_downloadRequest is set before finally clears m_updateRequest,
                                // so the Start guard never sees a gap between stages.
                                m_downloadRequest = (HttpWebRequest)WebRequest.Create(downloadUrl);
                                m_downloadRequest.BeginGetResponse(OnWebRequestResult, m_downloadRequest);
                            }
                            else
                            {
                                cdslog.cdsout.LogInfo("no download url");
                            }
                        }
                        catch (Exception e)
                        {
                            cdslog.cdsout.LogError("WrapiEngineUpdater : OnWebRequestResult : {0}", e);
                        }
                        finally
                        {
                            // Cleared even when parsing or starting the download throws, so a
                            // failed check doesn't block later Start calls.
                            m_updateRequest = null;
                        }
                    }
                    else if (result.AsyncState == m_downloadRequest)
                    {
                        cdslog.cdsout.LogInfo("download request complete - launching");
                        DownloadUpdateAndLaunch();
                        // Cleared only after the installer has exited, because
                        // DownloadUpdateAndLaunch reads this field.
                        m_downloadRequest = null;
                    }
                }
                else
                {
                    cdslog.cdsout.LogInfo("not completed");
                }
            }
        }

        /// <summary>
        /// Returns true whether or not the steps succeed; errors are only logged.
        /// </summary>
        private bool DownloadUpdateAndLaunch()
        {
            using (cdslog.cdsLogScope.CurrentLogScope)
            {
                FileStream fileStream = null;
                WebResponse response = null;
                try
                {
                    response = m_downloadRequest.GetResponse();
                    Stream stream = response.GetResponseStream();

                    // For a temp path of C:\Temp\ the trim and append give
                    // C:\Temp\wrapiupdate.exe. FileMode.Create overwrites any earlier copy.
                    String path = Path.GetTempPath().TrimEnd('\\') + "\\wrapiupdate.exe";
                    fileStream = new FileStream(path, FileMode.Create);

                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, count);
                    }

                    // Both streams are closed and nulled before launch, so the file is complete
                    // and unlocked and the finally block won't close them again.
                    fileStream.Close();
                    fileStream = null;
                    response.Close();
                    response = null;

                    // Blocks the callback thread until the installer exits; only then is the event
                    // raised and the file deleted.
                    System.Diagnostics.Process process = System.Diagnostics.Process.Start(path);

                    if (process != null)
                    {
                        process.WaitForExit();

                        if (OnWrapiEngineUpdated != null)
                        {
                            OnWrapiEngineUpdated();
                        }
                    }

                    File.Delete(path);
                }
                catch (Exception e)
                {
                    cdslog.cdsout.LogError("WrapiEngineUpdater : DownloadUpdateAndLaunch : {0}", e);
                }
                finally
                {
                    if (response != null)
                        response.Close();

                    if (fileStream != null)
                        fileStream.Close();
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the whole check response, skips to the first &lt;z:row element and returns its
        /// DownloadURL attribute, or null when there is no row.
        /// </summary>
        String GetUpdateRequestDownloadURL()
        {
            StreamReader sr = new StreamReader(m_updateRequest.GetResponse().GetResponseStream());
            String xml = sr.ReadToEnd();
            sr.Close();

            int offset = xml.IndexOf("<z:row");
            if (offset == -1)
                return null;

            String responseString = xml.Substring(offset);

            String url = null;
            using (StringReader stringReader = new StringReader(responseString))
            {
                XmlReader xmlReader = XmlReader.Create(stringReader);
                if (xmlReader.Read() && xmlReader.IsStartElement())
                {
                    url = xmlReader.GetAttribute("DownloadURL");
                }
            }

            // Accepts only values beginning with http in any letter case, which includes https;
            // anything else counts as no update.
            if (url == null || !url.ToLower().StartsWith("http"))
                return null;

            return url;
        }

        /// <summary>
        /// Deletes the registry tree kept for this product code under the update products key; it
        /// uses no instance state.
        /// </summary>
        public static void PerformCleanup()
        {
            cdscommon.RegistryHelper.DeleteKeyTree(
                                false,
                                @"Software\Jalvatro\Update\Products\" + WrapiProductCode
                                );
        }
    }
}
