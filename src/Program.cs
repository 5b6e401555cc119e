using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using System;
using System.Collections.Generic;

namespace DevOpsBatchAttachmentTool
{
    /// <summary>
    /// Prompts for four values, connects with a personal access token, then processes the folder.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            
            // Take a backup of Host console color
            ConsoleColor _hostconsolecolor = Console.ForegroundColor;
            // The banner lists the prompts, but the values are read by the separate prompts that
            // follow.
            var badAssText = @"Usage: Batch Attachments v1.0
        ███████╗ ████████╗ █████╗   ████████╗ █████╗ ███╗   ███╗███████ 
        ██╔══██╗╚══██╔══╝██╔══██╗ ╚══██╔══╝██╔══██╗████╗ ████║██╔════╝
        ██║  ██║   ██║   ██║  ██║    ██║   ██║  ██║██╔████╔██║█████╗  
        ██║  ██║   ██║   ██║  ██║    ██║   ██║  ██║██║╚██╔╝██║██╔══╝  
        ███████╔╝   ██║   ╚█████╔╝    ██║   ╚█████╔╝██║ ╚═╝ ██║███████╗
        ╚══════╝    ╚═╝    ╚════╝     ╚═╝    ╚════╝ ╚═╝     ╚═╝╚══════╝                   

Enter the Folder location of all attachments: 
Enter Organization URL: 
Enter personal access token: 
Enter Project Name: 

Example: Attachments/ThisIsAnExampleFile.png 
";
            var wallet = new Dictionary<string, string>();
            Console.WriteLine(badAssText);
            Console.WriteLine("Folder location:");
            wallet.Add(key: "_source", value: Console.ReadLine());

            Console.WriteLine("Enter Organization URL:");
            wallet.Add(key: "_url", value: Console.ReadLine());

            Console.WriteLine("Enter Personal Access Token");
            wallet.Add(key: "_personalAccessToken", value: Console.ReadLine());

            Console.WriteLine("Enter Project Name:");
            wallet.Add(key: "_projectName", value: Console.ReadLine());

            // Change console color for error, these lines likely won't be captured
            Console.ForegroundColor = ConsoleColor.DarkYellow;
            // Printed on every run, before any input is checked.
            Console.WriteLine("**Bad Input or Request, Try again :/ (10 seconds to try again)");

            // Reset Console Color
            Console.ForegroundColor = _hostconsolecolor;

            if (wallet.ContainsKey(key: "_url"))
            {
                Console.WriteLine("_url: " + wallet["_url"]);
            }

            if (wallet.ContainsKey(key: "_personalAccessToken"))
            {
                Console.WriteLine("_personalAccessToken: ********");
            }

            if (wallet.ContainsKey(key: "_projectName"))
            {
                Console.WriteLine("_projectName: " + wallet["_projectName"]);
                Console.WriteLine("-------------------------");
            }
            
            // Stop if user error
            if(wallet["_url"]==null || wallet["_personalAccessToken"]==null || wallet["_projectName"]==null || wallet["_source"]==null)
            {
                Console.ForegroundColor = ConsoleColor.DarkRed;
                Console.WriteLine("**You are still here. Starting process again... Yay!" 
                + "\n" + 
                "[You or the admins have messed something horribly up that cannot be fixed by restart. Contact your friendly admin.]");
                System.Threading.Thread.Sleep(10000);
                Console.ForegroundColor = _hostconsolecolor;
                Console.Clear();
                // Restarts by recursion at a terminal, where input goes on after end of stream;
                // redirected input stays ended, so the run stops there.
                if (!Console.IsInputRedirected)
                {
                    Main(null);
                }
                return;
            }

            // Create instance of VSSconnection using PAT
            VssConnection connection = new VssConnection(new Uri(wallet["_url"]), new VssBasicCredential(string.Empty, wallet["_personalAccessToken"]));            

            BatchAttachments ba = new BatchAttachments();
            
            // Share the connection and project name
            BatchAttachments._connection = connection;
            // Stored statically so MatchWorkItem can use it without parameters; must be set before
            // MatchWorkItem runs.
            BatchAttachments._witClient = connection.GetClient<WorkItemTrackingHttpClient>();
            BatchAttachments._projectName = wallet["_projectName"];

            ba.MatchWorkItem(wallet["_source"]);
            
            // Pause screen to see errors.
            Console.ReadKey();
        }
        

    }
}
