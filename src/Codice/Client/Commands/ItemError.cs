/*
 * Pairs a path with the exception raised for it, both fixed at construction.
 */
using System;

namespace Codice.Client.Commands
{
    public class ItemError
    {
        public readonly string Path;
        public readonly Exception Error;

        public ItemError(string path, Exception error) 
        { 
            Path = path;
            Error = error;
        }
    }
}
