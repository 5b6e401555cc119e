/*
 * Uploads the files in one folder whose names are work item IDs and links each upload to that work
 * item through the work item tracking REST client. MatchWorkItem relies on the static client,
 * which the caller must assign first, and handles files one at a time with blocking calls. Each
 * success raises the counters. Names that are not numbers are gathered in a set and printed at the
 * end. Any exception is printed and appended as a row to CsvErrorFile.csv.
 */
using System;
using Microsoft.VisualStudio.Services.WebApi;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using System.IO;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System.Linq;
using System.Threading.Tasks;

namespace DevOpsBatchAttachmentTool
{
    public class BatchAttachments
    {
        public static VssConnection _connection { get; set; }
        /// <summary>
        /// Collects file names that did not parse as a number; MatchWorkItem fills it and prints it
        /// after the loop.
        /// </summary>
        public HashSet<string> _cQdbidNotFound = new HashSet<string>();
        public string _source = null;
        public string _url = null;
        public string _personalAccessToken = null;
        public int TotalFiles { get; set; } = 0;
        public int AttachedItemCount { get; set; } = 0;
        public static string _projectName { get; set; }
        public static WorkItemTrackingHttpClient _witClient { get; set; }

        public void MatchWorkItem(string source)
        {
            string linesQdbids = string.Empty;
            long workItemNumber;
            // Get an array of files in the folder specified
            string[] files = Directory.GetFiles(source);
            

            // Only files directly in the folder are listed. GetFiles runs outside the try, so a
            // missing folder throws out of MatchWorkItem before any file is handled.
            foreach(string filename in files)
            {
                // The name keeps its extension, so "1234" is used as work item 1234, while
                // "1234.png" fails the parse and lands in the not-found set.
                string finalFileName = Path.GetFileName(filename);
                try
                {
                    // check if name is numeric
                    if (long.TryParse(finalFileName, out workItemNumber) == true)
                    {
                        // Narrowed to int for UpdateWorkItemAsync; a number above int.MaxValue
                        // throws before the upload and is logged below.
                        int workItemId = checked((int)workItemNumber);

                        // Create an attachment from the file
                        Task<AttachmentReference> taskAttachmentRef = _witClient.CreateAttachmentAsync(filename, uploadType: "simple");
                        // Result blocks until the upload finishes; a failed request surfaces as an
                        // exception that the catch below logs.
                        AttachmentReference attachment = taskAttachmentRef.Result;
                        Console.WriteLine("Create attchment, id: {0}, url: {1}.", attachment.Id,
                        attachment.Url);

                        // List of operations to perform on this work item
                        // Add the attachment link
                        var patchDocument = new JsonPatchDocument
                        {
                            new JsonPatchOperation
                            {
                                // Adding at "/relations/-" appends a new relation at the end of
                                // the array, leaving existing links untouched.
                                Operation = Operation.Add,
                                Path = "/relations/-",
                                Value = new
                                {
                                    rel = "AttachedFile",
                                    url = attachment.Url,
                                    attributes = new
                                    {
                                        comment = "adding attachment"
                                    }
                                }
                            }
                        };
                        // Task to update the work item
                        Task<WorkItem> taskUpdated = _witClient.UpdateWorkItemAsync(patchDocument, workItemId);
                        // If this update fails, the attachment is already uploaded but stays
                        // unlinked, and neither counter changes.
                        WorkItem workItemToUpdate = taskUpdated.Result;
                        Console.WriteLine("Attached remote attachment. Work item id: {0}, rev {1}.", workItemToUpdate.Id,
                        workItemToUpdate.Rev);

                        // Increase Total number of uploaded attachments
                        AttachedItemCount += 1;
                        // Both counters rise only here, so they always hold the same value after a
                        // run.
                        TotalFiles += 1;

   
                    }
                    else
                        _cQdbidNotFound.Add(finalFileName);
                }
                                catch (System.Exception e)
                {
                    Console.WriteLine("{0} Exception caught.", e);

                    // Logged item that could not be attached to CsvErrorFile.csv
                    using (var sw = new StreamWriter("CsvErrorFile.csv", true, System.Text.Encoding.UTF8)) 
                    {
                        // Every failure appends this same fixed row in append mode, creating the
                        // file in the working directory if it is absent.
                        var arr = new[]
                        {
                            "Work Item ID or Attachment Not Found",

                        };
                            string line = string.Join(",", arr);
                            sw.WriteLine(line);
                    };
                }
            }
            Console.WriteLine("Total Files found and uploaded in all subdirectories and assigned to C**d: {0}", AttachedItemCount);
            

            // Iterate through file names that did not match a work item number and add to list
            foreach(var cQdbid in _cQdbidNotFound)
            {
                // Each name is put in front of the string built so far, with a comma and a line
                // break, so the set {a, b} yields "b," then "a,".
                linesQdbids = @$"{cQdbid},
" + linesQdbids;
            }
            Console.WriteLine("Attachments not found in Directory: {0}", linesQdbids);


        }

    }
}
