using System.Runtime.CompilerServices;

// The tests check the redaction file format through RedactEnvCodec, which only the settings editor uses.
[assembly: InternalsVisibleTo("CalraTor.OfficeAddins.Tests")]
