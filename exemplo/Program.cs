using System;
using System.IO;
using ObdeVo;

// Writes the correction letter of invoice <numero>, company <empresa>, series <serie> to the send
// folder and prints the file.
class Program
{
    static void Main(string[] args)
    {
        string arquivo = null;
        new GerarXMLCCe().GerarArquivoEnvioCCe(int.Parse(args[0]), int.Parse(args[1]), args[2], 1, ref arquivo, null);
        Console.WriteLine(arquivo);
        Console.WriteLine(File.ReadAllText(arquivo.Replace('\\', '/')));
    }
}
