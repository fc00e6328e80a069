using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NORRARO.Tests")]
[assembly: InternalsVisibleTo("Driver")]
