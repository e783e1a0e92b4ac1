/*
 * Flattens a posted form into a string-to-string dictionary so builders can read raw field values
 * by name.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.DevOps.Controllers
{
    public static class IFormCollectionExtensions
    {
        public static IDictionary<string, string> ToDictionary(this IFormCollection form)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();

            foreach (string key in form.Keys)
            {
                // Assigning StringValues to a string joins repeated values with commas.
                string value = form[key];
                result[key] = value;
            }

            return result;
        }
    }
}
