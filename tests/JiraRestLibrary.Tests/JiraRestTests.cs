/*
 * These tests drive JiraRest against an in-process JiraStubServer and then check what the stub
 * recorded in its Issues dictionary, not the HTTP replies. Each stub is set up with user admin,
 * password secret and project ABC, and listens on port 0 so the OS picks a free port. xUnit starts
 * it in InitializeAsync and stops it in DisposeAsync. A fresh stub has empty counters, so a test's
 * first issue is ABC-1 and its second is ABC-2. Failures show up as the text CreateIssue returns,
 * not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JiraStub;
using Xunit;

namespace JiraRestLibrary.Tests
{
    /// <summary>
    /// Each test gets its own stand-in server, started in-process on a free port.
    /// </summary>
    public class JiraRestTests : IAsyncLifetime
    {
        readonly JiraStubServer m_Stub = new JiraStubServer(new[] { "--urls", "http://127.0.0.1:0", "--user", "admin", "--password", "secret", "--projects", "ABC" });

        public Task InitializeAsync()
        {
            return m_Stub.App.StartAsync();
        }

        public Task DisposeAsync()
        {
            return m_Stub.App.StopAsync();
        }

        JiraRest Connect(string password = "secret", string projectKey = "ABC")
        {
            // App.Urls holds the real port only after StartAsync has run, so Connect is called
            // inside test bodies and not from the field initializer.
            return new JiraRest("admin", password, m_Stub.App.Urls.First() + "/", projectKey);
        }

        [Fact]
        public void FilesBug()
        {
            JiraRest jira = Connect();
            // IsBusy is set before the call so that the later assertion shows CreateIssue clears
            // it.
            jira.IsBusy = true;

            // The quotes and newline in the summary test JSON escaping. The null description is
            // expected to reach the stub as "", and the issue type as Bug.
            Assert.Equal("", jira.CreateIssue(new JiraRest.Issue("Crash on \"Save\"\nafter login", null, "High")));

            Assert.False(jira.IsBusy);
            Dictionary<string, System.Text.Json.JsonElement> fields = m_Stub.Issues["ABC-1"].Fields;
            Assert.Equal("Crash on \"Save\"\nafter login", fields["summary"].GetString());
            Assert.Equal("", fields["description"].GetString());
            Assert.Equal("High", fields["priority"].GetProperty("name").GetString());
            Assert.Equal("Bug", fields["issuetype"].GetProperty("name").GetString());
        }

        [Fact]
        public void FilesBugWithCustomFields()
        {
            JiraRest.Issue issue = new JiraRest.Issue("Wrong colour", "d", "Low");
            // A select field should arrive as an object with a "value" property and a text field
            // as a plain string, both under customfield_<id>.
            issue.CustomFields = new List<JiraRest.CustomField> { new JiraRest.ValueCustomField(10001, "Blue"), new JiraRest.StringCustomField(10002, "a \"note\"") };

            Assert.Equal("", Connect().CreateIssue(issue));

            Dictionary<string, System.Text.Json.JsonElement> fields = m_Stub.Issues["ABC-1"].Fields;
            Assert.Equal("Blue", fields["customfield_10001"].GetProperty("value").GetString());
            Assert.Equal("a \"note\"", fields["customfield_10002"].GetString());
        }

        [Fact]
        public void UploadsAttachmentsToTheIssueJustCreated()
        {
            byte[] trace = Encoding.UTF8.GetBytes("line 1\r\n--line 2\n");
            // The dump holds a zero byte, CR LF, two dashes and 0xFF. Any text decoding or
            // line-ending change during upload would alter the bytes compared at the end.
            byte[] dump = { 0, 13, 10, 45, 45, 255 };
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, dump);
            JiraRest jira = Connect();
            JiraRest.Issue issue = new JiraRest.Issue("Crash with dump", "d", "High");
            issue.Attachments = new List<JiraRest.Attachment> { new JiraRest.StreamAttachment("trace.txt", trace), new JiraRest.PathAttachment(path) };
            // The file is deleted before CreateIssue, so the test passes only if PathAttachment
            // already holds the file's bytes. The uploaded name is still expected to be
            // Path.GetFileName(path).
            File.Delete(path);

            // Filing an issue without attachments first makes the one with files ABC-2. This
            // checks that uploads go to the key of the issue just created.
            Assert.Equal("", jira.CreateIssue(new JiraRest.Issue("No files", "d", "Low")));
            Assert.Equal("", jira.CreateIssue(issue));

            Assert.Empty(m_Stub.Issues["ABC-1"].Attachments);
            List<(string FileName, byte[] Data)> files = m_Stub.Issues["ABC-2"].Attachments;
            Assert.Equal(new[] { "trace.txt", Path.GetFileName(path) }, files.Select(f => f.FileName));
            Assert.Equal(new[] { trace, dump }, files.Select(f => f.Data));
        }

        [Fact]
        public void RejectedRequestsComeBackAsErrorText()
        {
            // The stub gives 401 for the wrong password and 400 field errors for the unknown
            // project and the empty summary. Each comes back from CreateIssue as text starting
            // "Exception:".
            Assert.StartsWith("Exception:", Connect(password: "wrong").CreateIssue(new JiraRest.Issue("Crash", "d", "Low")));
            Assert.StartsWith("Exception:", Connect(projectKey: "XYZ").CreateIssue(new JiraRest.Issue("Crash", "d", "Low")));
            Assert.StartsWith("Exception:", Connect().CreateIssue(new JiraRest.Issue("", "d", "Low")));

            // None of the rejected requests stored an issue.
            Assert.Empty(m_Stub.Issues);
        }
    }
}
