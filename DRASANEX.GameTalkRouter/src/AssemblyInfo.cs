using System.Runtime.CompilerServices;

// The tests run the file logger on a folder of their own.
[assembly: InternalsVisibleTo("GameTalk.Tests")]
