// Example caller: files one bug through JiraRestLibrary from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using JiraRestLibrary;

// The first seven arguments are positional: URL, user, password, project key, summary, description
// and priority. The exit code is 2 for too few arguments, 1 when CreateIssue returns error text
// and 0 when it returns an empty string.
if (args.Length < 7)
{
    Console.WriteLine("usage: CreateBug <jiraUrl> <user> <password> <projectKey> <summary> <description> <priority> [--select ID=VALUE] [--text ID=VALUE] [FILE | -]...");
    return 2;
}

JiraRest.Issue issue = new JiraRest.Issue(args[4], args[5], args[6]);
issue.CustomFields = new List<JiraRest.CustomField>();
issue.Attachments = new List<JiraRest.Attachment>();
for (int i = 7; i < args.Length; i++)
{
    // A flag takes the next argument as ID=VALUE. Split with a count of 2 keeps any later '=' in
    // the value, so "10002=a=b" gives id 10002 and value "a=b". A flag given as the last argument
    // falls through to the file branch.
    if ((args[i] == "--select" || args[i] == "--text") && i + 1 < args.Length)
    {
        string[] field = args[i + 1].Split('=', 2);
        int id = int.Parse(field[0]);
        issue.CustomFields.Add(args[i] == "--select" ? new JiraRest.ValueCustomField(id, field[1]) : new JiraRest.StringCustomField(id, field[1]));
        i++;
    }
    else if (args[i] == "-")
    {
        MemoryStream input = new MemoryStream();
        Console.OpenStandardInput().CopyTo(input);
        issue.Attachments.Add(new JiraRest.StreamAttachment("stdin.txt", input.ToArray()));
    }
    else
    {
        issue.Attachments.Add(new JiraRest.PathAttachment(args[i]));
    }
}

// The JiraRest constructor takes user, password, URL and project key, which is not the
// command-line order.
string error = new JiraRest(args[1], args[2], args[0], args[3]).CreateIssue(issue);
Console.WriteLine(error == "" ? "Issue filed." : error);
return error == "" ? 0 : 1;
