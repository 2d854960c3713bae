using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Security;

namespace LightLDAP.Example
{
    /// <summary>
    /// Runs one job named on the command line, or, with none, one job per line of standard input in
    /// the same process (each job's output then ends with a line holding "."). Lists are given
    /// comma-separated; a job prints its result, or "error: " and the message.
    /// </summary>
    public static class Program
    {
        private static readonly Dictionary<string, Func<string[], object>> Jobs = new Dictionary<string, Func<string[], object>>
        {
            ["role-exists"] = a => Roles.Provider.RoleExists(a[0]),
            ["all-roles"] = a => Roles.Provider.GetAllRoles(),
            ["is-in-role"] = a => Roles.Provider.IsUserInRole(a[0], a[1]),
            ["roles-for-user"] = a => Roles.Provider.GetRolesForUser(a[0]),
            ["users-in-role"] = a => Roles.Provider.GetUsersInRole(a[0]),
            ["find-users-in-role"] = a => Roles.Provider.FindUsersInRole(a[0], a[1]),
            ["create-role"] = a => Done(() => Roles.Provider.CreateRole(a[0])),
            ["delete-role"] = a => Roles.Provider.DeleteRole(a[0], a.Length < 2 || bool.Parse(a[1])),
            ["add-users-to-roles"] = a => Done(() => Roles.Provider.AddUsersToRoles(List(a[0]), List(a[1]))),
            ["remove-users-from-roles"] = a => Done(() => Roles.Provider.RemoveUsersFromRoles(List(a[0]), List(a[1]))),
        };

        public static int Main(string[] args)
        {
            if (args.Length > 0)
                return Run(args) ? 0 : 1;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                if (words.Length == 0)
                    continue;
                Run(words);
                Console.WriteLine(".");
                Console.Out.Flush();
            }
            return 0;
        }

        private static bool Run(string[] words)
        {
            if (!Jobs.TryGetValue(words[0], out var job))
            {
                Console.WriteLine("error: unknown job {0}; jobs: {1}", words[0], string.Join(", ", Jobs.Keys));
                return false;
            }
            try
            {
                Print(job(words.Skip(1).ToArray()));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                return false;
            }
        }

        private static void Print(object result)
        {
            if (result is string[] list)
            {
                foreach (var item in list.OrderBy(s => s))
                    Console.WriteLine(item);
            }
            else
            {
                Console.WriteLine(result ?? "(null)");
            }
        }

        private static string[] List(string text) => text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Done(Action action)
        {
            action();
            return "done";
        }
    }
}
