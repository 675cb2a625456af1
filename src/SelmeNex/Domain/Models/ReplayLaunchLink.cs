using System;
using System.Linq;
using System.Web;

namespace SelmeNex.Domain.Models
{
    /// <summary>
    /// The link the app was launched with, such as selmenex://exam?id=7.
    /// </summary>
    public class ReplayLaunchLink
    {
        private string _action;
        private string[][] _parameters;

        public static ReplayLaunchLink FromString(string url)
        {
            var uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            return new ReplayLaunchLink
            {
                _action = uri.Host,
                _parameters = query.AllKeys.Where(k => k != null).Select(k => new[] { k, query[k] }).ToArray()
            };
        }

        public override string ToString() => $"{_action}({string.Join(", ", _parameters.Select(p => $"{p[0]}={p[1]}"))})";
    }
}
