using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using WinFormsDrawing = System.Drawing;
using WinFormsBrushes = System.Drawing.Brushes;
using WinFormsColor = System.Drawing.Color;
using WinFormsFiles = System.Windows.Forms;

namespace Copy2Deck;

/// <summary>SSH/SFTP uploader.</summary>
sealed partial class MainForm : System.Windows.Forms.Form
{
 private sealed partial record BackupStats;
 private sealed class SleepInhibitor(Renci.SshNet.SshClient client, Renci.SshNet.SshCommand command, System.Threading.CancellationTokenSource cancellation,
 Task execution,Action<string>log) : IDisposable {private int disposed;public void Dispose(){if(System.Threading.Interlocked.Exchange(ref disposed,1)!=0)return;try{cancellation.Cancel();}
 catch{};try{command.CancelAsync(false,1000);}catch{};try{if(client.IsConnected)client.Disconnect();}catch{};try{command.Dispose();}catch{};
 try{client.Dispose();}catch{};cancellation.Dispose();execution.ContinueWith(task=>task.Exception,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously);log("Steam Deck sleep prevention released.");}}
}
