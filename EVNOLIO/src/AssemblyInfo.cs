using System.Runtime.CompilerServices;

// DranoRia 与本库共用 Print.Fpxx 的内部字段
[assembly: InternalsVisibleTo("DranoRia")]
[assembly: InternalsVisibleTo("EVNOLIO.Tests")]
[assembly: InternalsVisibleTo("DranoRia.Tests")]
[assembly: InternalsVisibleTo("DranoRia.Example")]
