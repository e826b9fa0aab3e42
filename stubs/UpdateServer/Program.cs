// Stand-in for BrivoBex's update server, which can't be had here. It serves what the updater
// (updater/) and BrivoBex's start-up check ask, from the package it holds:
//   dotnet UpdateServer.dll <folder with BrivoBex.zip> <version>   (listens on 127.0.0.1:803)
// The MD5 is taken from the package when it starts.
using System.Security.Cryptography;

var folder = Path.GetFullPath(args[0]);
var version = args[1];
var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Path.Combine(folder, "BrivoBex.zip"))));

var app = WebApplication.Create();
app.Urls.Add("http://127.0.0.1:803");
app.MapGet("/UMServer", () => "UMServer");
app.MapPost("/UMServer/version", () => $"{{\"version1\":\"{version}\",\"md5program\":\"{md5}\"}}");
app.MapGet("/UMServer/getgrogramfile", (string programname) =>
    Results.File(Path.Combine(folder, Path.GetFileName(programname)), "application/octet-stream"));
app.Run();
