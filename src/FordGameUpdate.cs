/*
 * Runs an in-game self-update as a MonoBehaviour whose State, Message and Percent callers poll.
 * Check fetches the platform manifest and ends in Current, Offered or Failed. Download is allowed
 * only from Offered: it fetches the manifest again, streams the archive into a temporary file
 * through a size-capped handler, and copies it to a separate file. It then checks that copy and
 * starts the macOS installer on a worker task, and the application quits once the installer
 * succeeds. The shared request field keeps Working true during a transfer, so Check and Download
 * ignore calls made meanwhile, and Cancel can abort the transfer.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Actor.Presentation
{
    internal sealed class FordGameUpdate : MonoBehaviour
    {
        internal enum Stage { Check, Current, Offered, Download, Install, Failed }
        internal Stage State { get; private set; }
        internal string Message { get; private set; }
        internal int Percent { get; private set; }
        /// <summary>
        /// Guards Check and Download against overlapping runs; the request field is reset to null
        /// only in Fetch's finally block.
        /// </summary>
        internal bool Working => request != null || State == Stage.Install;
        private const string Platform = "macos";
        private const string Root = "Bell at the Ford 2D.app";
        private FordRelease.Package package;
        private UnityWebRequest request;
        private bool cancelled;

        internal void Check()
        {
            if (Working) return;
            State = Stage.Check;
            Message = "Проверяем версию на сервере…";
            StartCoroutine(Fetch(false));
        }

        internal void Download()
        {
            if (State != Stage.Offered || Working) return;
            State = Stage.Download;
            Message = "Загружаем обновление…";
            Percent = 0;
            cancelled = false;
            StartCoroutine(Fetch(true));
        }

        internal void Cancel()
        {
            // Works only while a request exists. The flag lets the archive phase of Fetch report
            // the abort as a cancellation and return to Offered; an abort during the manifest
            // fetch still ends in Failed.
            if (request == null) return;
            cancelled = true;
            request.Abort();
        }

        private void Fail(string reason)
        {
            State = Stage.Failed;
            Message = reason;
        }

        /// <summary>
        /// With archive false the run stops once it knows whether an update is offered; with true
        /// it goes on through download and install. pending is declared outside the try so that
        /// finally can delete the partial download on every exit, including each yield break.
        /// </summary>
        private IEnumerator Fetch(bool archive)
        {
            string pending = null;
            try
            {
                var server = FordRelease.Server();
                var manifest = server;
                // UrlFile appends the relative path to the address held in manifest by ref and
                // returns false when it refuses the address.
                if (!FordRelease.UrlFile(ref manifest, Platform + "/manifest.json"))
                {
                    Fail("В адресе сервера нельзя исправлять пути загрузки.");
                    yield break;
                }
                // Assigning the field makes Working true and lets Cancel abort this request.
                using (request = UnityWebRequest.Get(manifest))
                {
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        // A 404 is reported as the server not publishing this platform target; any
                        // other failure shows the request's error text.
                        Fail("Не удалось проверить версию: " +
                            (request.responseCode == 404 ? "сервер не опубликовал этот таргет" : request.error));
                        yield break;
                    }
                    // Any exception from parsing the manifest becomes the failure message.
                    try { package = FordRelease.ReadPackage(request.downloadHandler.text, Root + ".zip"); }
                    catch (Exception caught) { Fail(caught.Message); yield break; }
                }
                if (!FordRelease.IsOffered(package))
                {
                    State = Stage.Current;
                    Message = "Вы уже играете в последнюю версию.";
                    yield break;
                }
                if (!archive)
                {
                    State = Stage.Offered;
                    Message = FordRelease.Notice(package);
                    yield break;
                }

                string baseFolder;
                // A false result means the running location cannot host the update folder.
                if (!FordRelease.BaseFolder(out baseFolder))
                {
                    Fail("Приложение нельзя обновить из этого размещения.");
                    yield break;
                }
                FordRelease.UrlFile(ref server, Platform + "/" + Root + ".zip");
                var updates = FordTempStorage.Enter(baseFolder, ".update");
                FordTempStorage.Cleanup(updates);
                pending = FordTempStorage.File(updates);
                string verifiedFile = FordTempStorage.File(updates, "verified.zip");
                // FileShare.ReadWrite lets other handles open the file while it is written.
                // LimitedDownload writes every chunk here and stops the transfer past
                // package.Size.
                using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                using (request = new UnityWebRequest(server, UnityWebRequest.kHttpVerbGET,
                    new LimitedDownload(stream, package.Size), null))
                {
                    var task = request.SendWebRequest();
                    while (!task.isDone)
                    {
                        // Progress is held at 99 or below until the length check passes and 100 is
                        // set; e.g. downloadProgress 0.996 floors to 99.
                        Percent = Mathf.Clamp(Mathf.FloorToInt(request.downloadProgress * 100f), 0, 99);
                        yield return null;
                    }
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Message = cancelled
                            ? "Загрузка отменена. Игра по-прежнему открыта."
                            : "Не удалось загрузить обновление: " + request.error;
                        // A user cancel returns to Offered so Download can be retried; any other
                        // error goes to Failed.
                        State = cancelled ? Stage.Offered : Stage.Failed;
                        yield break;
                    }
                    // The handler already refuses bytes beyond the size, so this catches a
                    // response that ended short.
                    if (stream.Length != package.Size)
                    {
                        Fail("Размер загруженного обновления не совпал с сервером.");
                        yield break;
                    }
                }

                Percent = 100;
                State = Stage.Install;
                Message = "Проверяем подпись и структуру архива…";
                // The checks and the installer work on verified.zip, because finally deletes
                // pending.
                try { File.Copy(pending, verifiedFile, true); }
                catch (IOException caught) { Fail(caught.Message); yield break; }
                catch (UnauthorizedAccessException caught) { Fail(caught.Message); yield break; }
                // Checking and installer start run on a thread-pool task so the coroutine keeps
                // yielding frames. An exception from CheckArchive faults the task, and its base
                // message becomes the failure.
                var install = Task.Run(delegate ()
                {
                    FordRelease.CheckArchive(verifiedFile, package, Root);
                    string startError;
                    if (!FordMacUpdateInstaller.Start(verifiedFile, package.Sha256, out startError))
                        return string.IsNullOrEmpty(startError) ? "Не удалось установить обновление." : startError;
                    return null;
                });
                while (!install.IsCompleted) yield return null;
                if (install.IsFaulted)
                {
                    Fail(install.Exception.GetBaseException().Message);
                    yield break;
                }
                if (install.Result != null)
                {
                    Fail(install.Result);
                    yield break;
                }
                // Reached only after Start returned true.
                Application.Quit();
            }
            finally
            {
                // Clearing request ends Working's network condition after success, abort or error
                // alike; errors while deleting pending are ignored.
                request = null;
                if (pending != null)
                    try { File.Delete(pending); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Writes each received chunk straight to the output stream through a preallocated 64 KiB
        /// buffer. It refuses any chunk that would push the total past limit, and returning false
        /// makes UnityWebRequest stop the transfer. Example: with limit 1000 and received 900, a
        /// 200-byte chunk fails because 200 &gt; 100.
        /// </summary>
        private sealed class LimitedDownload : DownloadHandlerScript
        {
            private readonly Stream output;
            private readonly long limit;
            private long received;
            public LimitedDownload(Stream output, long limit) : base(new byte[64 * 1024])
            {
                this.output = output;
                this.limit = limit;
            }
            protected override bool ReceiveData(byte[] data, int length)
            {
                if (length < 0 || length > limit - received) return false;
                try
                {
                    // A zero-length chunk succeeds without a write; an IOException from the stream
                    // fails the transfer.
                    if (length > 0) output.Write(data, 0, length);
                    received += length;
                    return true;
                }
                catch (IOException) { return false; }
            }
        }
    }
}
