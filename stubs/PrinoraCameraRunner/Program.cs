/*
 * Stand-in for the camera runner, which drives the camera and is not part of this project. It is
 * written from Runner's side of the exchange and drives no camera: on stderr it reports
 * "PRINORA_STATE <sequence> <state>" lines, the sequence counting from 1, as if a camera had been
 * connected, then one web-activity line. A "reapply" line on stdin reports configuring and
 * configured again; "quit", or the end of stdin, ends it with exit code 0.
 */
long sequence = 0;
void Report(string state) => Console.Error.WriteLine($"PRINORA_STATE {++sequence} {state}");

Report("waiting");
Report("configuring");
Report("configured");
Console.Error.WriteLine("PRINORA_WEB_ACTIVITY");
while (Console.In.ReadLine() is { } line && line != "quit")
{
    if (line == "reapply")
    {
        Report("configuring");
        Report("configured");
    }
}
return 0;
