using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NORRARO.Tests")]
