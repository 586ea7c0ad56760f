/*
 * Creates Jira issues through the REST API and attaches files to them. JiraRest stores the
 * credentials and project key, and its constructor builds the issue endpoint once. CreateIssue
 * passes an Issue to InternalCreateIssue, which builds the JSON body by concatenating strings,
 * escaping each value with JsonEscape and adding custom-field entries from GetCustomFieldsText,
 * then POSTs it with Basic authentication. On a Created response it cuts the new issue key out of
 * the response text and hands it to AddAttachments, which sends all attachments in one multipart
 * request. CreateIssue reports failures as strings, and an empty string means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace JiraRestLibrary
{
    class Utility
    {
        /// <summary>
        /// Builds the value for an HTTP Basic Authorization header by Base64-encoding the UTF-8
        /// bytes of "user:password"; for example, UserName "a" and Password "b" give "a:b", which
        /// encodes to "YTpi".
        /// </summary>
        public static string GetEncodedCredentials(string UserName, string Password)
        {
            string AccessKey = string.Format("{0}:{1}", UserName, Password);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(AccessKey));
        }
    }

    /// <summary>
    /// Provides methods for issue creation (and only issue creation) on a Jira 
    /// instance using the Jira REST API. 
    /// https://developer.atlassian.com/jiradev/jira-apis/jira-rest-apis/jira-rest-api-tutorials/jira-rest-api-example-create-issue
    /// </summary>
    public class JiraRest
    {

        /// <summary>
        /// The constructor leaves CustomFields and Attachments null, and both are optional:
        /// GetCustomFieldsText and AddAttachments treat null the same as an empty list.
        /// </summary>
        public class Issue
        {
            public string Summary;
            public string Description;
            public string Priorty;
            public List<CustomField> CustomFields;
            public List<Attachment> Attachments;
            public Issue(string _summary, string _description , string _priority)
            {
                Summary = _summary;
                Description = _description;
                Priorty = _priority;
                
            }
        }

        #region Attachments
        /// <summary>
        /// Data holds the whole content in memory, and AddAttachments writes it unchanged as the
        /// body of one multipart part named by FileName.
        /// </summary>
        public abstract class Attachment
        {
            public string FileName { get; set; }
            public byte[] Data { get; set; }
        }
        public class StreamAttachment : Attachment
        {
            public StreamAttachment(string _name, byte[] _data)
            {
                FileName = _name;
                Data = _data;
            }
        }
        public class PathAttachment : Attachment
        {
            public PathAttachment(string _path)
            {
                FileName = Path.GetFileName(_path);
                // FileShare.ReadWrite lets the file be opened even while another handle has it
                // open for writing; the whole file is read into Data here, at construction.
                Stream fileStream = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Data = new byte[fileStream.Length];
                fileStream.Read(Data, 0, Data.Length);
                fileStream.Close();
            }
        }
        #endregion

        /// <summary>
        /// Becomes part of the endpoint path, giving "rest/api/2/issue/".
        /// </summary>
        const int API_VERSION = 2;

        string m_UserName;
        string m_Password;
        string m_ProjectKey;
        string m_URL;
        string m_IssueRestURL;
        /// <summary>
        /// Nothing in this class sets this to true; CreateIssue clears it after every call, so a
        /// caller that sets IsBusy beforehand sees it reset when the call returns.
        /// </summary>
        bool m_IsBusy = false;



        /// <summary>
        /// Defines the custom fields in Jira. Each type of custom field has a subclass of 
        /// CustomField below that maps to the json custom field definition used by Jira.
        /// </summary>
        public abstract class CustomField
        {
            /// <summary>
            /// Becomes the numeric suffix of the JSON key "customfield_&lt;Id&gt;".
            /// </summary>
            protected int Id { get; set; }

            protected string Value { get; set; }

            public abstract string GetJsonEntry();

            public CustomField(int _id, string _value)
            {
                Id = _id;
                Value = _value;
            }
        }

        public class ValueCustomField : CustomField
        {
            public ValueCustomField(int _id, string _value) : base (_id, _value)
            {

            }

            public override string GetJsonEntry()
            {
                // Writes the object form; for example, Id 10010 with value "High" gives
                // "customfield_10010" : { "value" : "High"}.
                return "\"customfield_" + Id.ToString() + "\" : { \"value\" : \"" + JsonEscape(Value) + "\"}";
            }
        }

        public class StringCustomField : CustomField
        {
            public StringCustomField(int _id, string _value) : base(_id, _value)
            {
            }

            public override string GetJsonEntry()
            {
                // Writes the plain string form; for example, Id 5 with value a"b gives
                // "customfield_5" : "a\"b".
                return "\"customfield_" + Id.ToString() + "\" : \"" + JsonEscape(Value) + "\"";
            }
        }

        public bool IsBusy
        {
            get
            {
                return m_IsBusy;
            }
            set
            {
                m_IsBusy = value;
            }
        }

        public JiraRest(string _username, string _pwd, string _url, string _projectKey)
        {
            m_UserName = _username;
            m_Password = _pwd;
            m_URL = _url;
            m_ProjectKey = _projectKey;
            // m_URL is used as given, so it must end with "/": a base of "X/" gives
            // "X/rest/api/2/issue/".
            m_IssueRestURL = string.Format("{0}rest/api/{1}/issue/", m_URL, API_VERSION);
        }

        /// <summary>
        /// Generates a json string containing the setup for the custom fields
        /// stored in the Issue.
        /// </summary>
        string GetCustomFieldsText(List<CustomField> customFields)
        {
            // Entries are joined with ",\n" and get no trailing comma. A null or empty list yields
            // "", which InternalCreateIssue checks to decide whether a comma follows the priority
            // entry.
            string customFieldEntries = "";
            if (customFields != null)
            {
                for (int i = 0; i < customFields.Count; i++)
                {
                    if (i > 0)
                    {
                        customFieldEntries += ",\n";
                    }

                    customFieldEntries += customFields[i].GetJsonEntry();
                }
            }

           

            
            return customFieldEntries;
        }

        /// <summary>
        /// Escapes a value for use inside a json string literal.
        /// </summary>
        private static string JsonEscape(string value)
        {
            // A null value becomes an empty string, so a null summary or priority is sent as ""
            // rather than throwing.
            if (value == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates an new issue using the data defined in passed class.
        /// </summary>
        /// <returns>an empty string on success, otherwise an error message</returns>
        public string CreateIssue(Issue issue)
        {
            string returnResult = InternalCreateIssue(issue);
            // The flag is cleared on failure as well as success, because InternalCreateIssue
            // catches exceptions and returns a message instead of throwing.
            m_IsBusy = false;
           
            return returnResult;
        }

        string InternalCreateIssue(Issue issue)
        {
            try
            {
                string customFieldsText = GetCustomFieldsText(issue.CustomFields);
                // The issue type is always "Bug". The comma after priority is added only when
                // there are custom-field entries, which keeps the JSON valid in both cases.
                string input = @"
                                        {
                                            ""fields""      :     
                                            {
                                                ""project""     : { ""key"" : """ + JsonEscape(m_ProjectKey) + @""" },
                                                ""summary""     : """ + JsonEscape(issue.Summary) + @""" ,
                                                ""description"" : """ + JsonEscape(issue.Description) + @""" ,
                                                ""issuetype""   : { ""name"" : ""Bug"" },
                                                ""priority""    : { ""name"" : """ + JsonEscape(issue.Priorty) + @""" }" + (customFieldsText.Length > 0 ? "," : "") + @"
                                                " + customFieldsText + @"
                                            }
                                        }";

                HttpWebRequest req = WebRequest.Create(m_IssueRestURL) as HttpWebRequest;
                req.Method = "POST";
                req.Accept = "application/json";
                req.ContentType = "application/json";
                // The header is added directly, so the credentials go out on the first request
                // instead of after a server challenge.
                req.Headers.Add("Authorization", "Basic " + Utility.GetEncodedCredentials(m_UserName, m_Password));

                byte[] byteArray = Encoding.UTF8.GetBytes(input);
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                    stream.Close();
                }

                string retval = string.Empty;
                // For 4xx and 5xx status codes GetResponse throws a WebException, which the catch
                // below turns into an "Exception:" message, so the else branch only sees other
                // non-error codes.
                using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
                {
                    if (response.StatusCode == HttpStatusCode.Created)
                    {
                        string result = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        Console.WriteLine("The server returned '{0}'\n{1}", response.StatusCode, result);

                        // extract the new issue's key from the rest call response
                        int startIndex = result.IndexOf(m_ProjectKey);
                        // endIndex is really a length. For project "ABC" and a response containing
                        // "key":"ABC-123", startIndex points at the first "ABC" in the text and
                        // the length to the next quote is 7, which gives "ABC-123".
                        int endIndex = result.IndexOf('"', startIndex) - startIndex;
                        string newIssueKey = result.Substring(startIndex, endIndex);

                        Console.WriteLine("Issue created sucessfully.");
                        // The result of the whole call is the attachment result, so an empty
                        // string means both the issue and its attachments were created.
                        retval = AddAttachments(newIssueKey, issue.Attachments);
                    }
                    else
                    {
                        retval = "Error returned from Server:" + response.StatusCode.ToString() + " Status Description : " + response.StatusDescription;
                    }
                }
                req.Abort();
                Console.WriteLine("Jira creation finished!");
                return retval;
            }
            catch (Exception e)
            {
                // Every exception raised here, including those from AddAttachments and from failed
                // HTTP status codes, is returned as a message with the "Exception:" prefix.
                return "Exception:" + e.Message;
            }
        }

        /// <summary>
        /// Returns "" when there is nothing to attach or when the server answers 200 OK; otherwise
        /// returns the status code with the response body.
        /// </summary>
        string AddAttachments(string issueKey, List<Attachment> attachments)
        {
            if (attachments == null || attachments.Count == 0)
            {
                return string.Empty;
            }

            Console.WriteLine("Adding attachment for Issue : " + issueKey);

            // m_IssueRestURL already ends with "/", so issue ABC-123 gives
            // ".../issue/ABC-123/attachments".
            string requestUrl = string.Format("{0}{1}/attachments", m_IssueRestURL, issueKey);
            // Ten dashes followed by a GUID in N format (32 hex digits) makes it unlikely that the
            // boundary also appears inside any file's bytes.
            string boundary = string.Format("----------{0:N}", Guid.NewGuid());
            MemoryStream memoryStream = new MemoryStream();
            // Multipart part headers and boundaries must end with CRLF, so WriteLine is set to
            // emit "\r\n".
            StreamWriter streamWriter = new StreamWriter(memoryStream) { NewLine = "\r\n" };

            Console.WriteLine("Writting SteamWriter");
            foreach (Attachment file in attachments)
            {
                streamWriter.WriteLine("--{0}", boundary);
                streamWriter.WriteLine("Content-Disposition: form-data; name=\"file\"; filename=\"{0}\"", file.FileName);
                streamWriter.WriteLine("Content-Type: application/octet-stream");
                streamWriter.WriteLine();
                // The text has to be flushed before raw bytes go straight into memoryStream;
                // without this, the buffered part headers would land after the file data.
                streamWriter.Flush();

                memoryStream.Write(file.Data, 0, file.Data.Length);
                // This CRLF ends the file data, so the next boundary line begins on its own line.
                streamWriter.WriteLine();
            }
            Console.WriteLine("Creating HTTP Request");
            // A boundary followed by "--" marks the end of the multipart body.
            streamWriter.WriteLine("--" + boundary + "--");
            streamWriter.Flush();
            memoryStream.Seek(0, SeekOrigin.Begin);


            HttpWebRequest request = WebRequest.Create(requestUrl) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
            request.Accept = "application/json";
            request.Headers.Add("Authorization", "Basic " + Utility.GetEncodedCredentials(m_UserName, m_Password));
            // Jira requires this header on attachment uploads, otherwise it rejects the request
            // with its XSRF check.
            request.Headers.Add("X-Atlassian-Token", "nocheck");
            // The whole body is assembled in memory first, so its exact length is known before
            // sending.
            request.ContentLength = memoryStream.Length;
            Console.WriteLine("Get Stream Request");
            using (Stream requestStream = request.GetRequestStream())
            {
                memoryStream.WriteTo(requestStream);
                requestStream.Close();
            }
            Console.WriteLine("Sending HTTPWebResponse");

            string retval = string.Empty;
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                // Error status codes never reach this point because GetResponse throws for them
                // and the exception propagates to InternalCreateIssue's catch; only other non-OK
                // codes produce this message.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    StreamReader responseReader = new StreamReader(response.GetResponseStream());
                    retval = string.Format("The server returned '{0}'\n{1}", response.StatusCode, responseReader.ReadToEnd());
                }
            }

            request.Abort();
            Console.WriteLine("Attachment Finished");
            return retval;
        }
    }
}
