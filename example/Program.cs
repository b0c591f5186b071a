// The host's part: Example <recognition service url> <PandoraAP folder> <channel count>
// prints each result and device error until Enter (or the end of standard input), then stops.
using System;
using TalvoTec;

class Program
{
    static void Main(string[] args)
    {
        YJASR asr = new YJASR();
        asr.DataReceived += (result, error) =>
        {
            if (!string.IsNullOrEmpty(error) || result == null || result.result == null)
                Console.WriteLine("channel {0}: error {1}", result?.channel, error);
            else
                Console.WriteLine("channel {0} finish {1} sentence {2} {3}-{4} ms: {5}", result.channel, result.finish,
                    result.result.sentence_id, result.result.begin_time, result.result.end_time, result.result.text);
        };
        asr.DeviceErrorInfo += error => Console.WriteLine("device: " + error);
        asr.Init(args[0], args[1]);
        asr.Start(int.Parse(args[2]), out string error);
        if (!string.IsNullOrEmpty(error))
            Console.WriteLine("start: " + error);
        Console.ReadLine();
        asr.Stop();
    }
}
