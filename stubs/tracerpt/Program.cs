// Stand-in for tracerpt.exe, the Windows tool that decodes an ETL trace; a host program. It can't
// decode binary ETL: the traces it reads hold their events already as Windows' event XML, which it
// writes to the -o file. Called as EtlConverter calls it: "<etl>" -o "<xml>" -y.
using System;
using System.Linq;
using System.Xml.Linq;

class Program
{
    static int Main(string[] args)
    {
        try
        {
            XDocument trace = XDocument.Load(args[0]);
            if (!trace.Root.Elements(XNamespace.Get("http://schemas.microsoft.com/win/2004/08/events/event") + "Event").Any())
            {
                Console.Error.WriteLine("{0} holds no events.", args[0]);
                return 1;
            }

            trace.Save(args[Array.IndexOf(args, "-o") + 1]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
    }
}
