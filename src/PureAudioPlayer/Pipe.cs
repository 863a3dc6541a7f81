using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PureAudioPlayer
{
    /// <summary>
    /// Pipe для передачи данных из одного процесса в другой
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public static class Pipe
    {
        private const string PipeName = "Pure Audio Player";

        /// <summary>
        /// Команды для Server
        /// </summary>
        public enum eCommand
        {
            /// <summary>
            /// Воспроизведение
            /// </summary>
            Play,
            /// <summary>
            /// Добавление в плейлист
            /// </summary>
            Add,
        }

        /// <summary>
        /// Отправка данных по Pipe
        /// </summary>
        /// <param name="command">Команда</param>
        /// <param name="argument">Аргумент</param>
        /// <param name="timeout">Время ожидания</param>
        public static bool Send(eCommand command, string argument, int timeout = 250)
        {
            try
            {
                using (var pipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // With no server listening, this throws after the timeout; the catch turns
                    // that into false.
                    pipeStream.Connect(timeout);
                    // Disposing the writer flushes the line before the pipe closes.
                    using (var writer = new StreamWriter(pipeStream))
                        writer.WriteLine($"{command}={argument}");
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Запуск сервера
        /// </summary>
        /// <param name="token">Токен на отмену работы</param>
        /// <param name="action">Действие при получении данных</param>
        public static void Server(CancellationTokenSource token, Action<eCommand, string> action)
        {
            while (!token.IsCancellationRequested)
                try
                {
                    // One server instance per connection, and only the first line of each
                    // connection is read.
                    using (var pipeStream = new NamedPipeServerStream(PipeName, PipeDirection.In))
                    {
                        // Cancellation throws here; the catch swallows it and the loop condition
                        // then ends the server.
                        pipeStream.WaitForConnectionAsync(token.Token).Wait();
                        using (var reader = new StreamReader(pipeStream))
                        {
                            var msg = reader.ReadLine();
                            var indexOf = msg.IndexOf("=");
                            // A line without '=' is dropped and the next connection is awaited.
                            if(indexOf==-1)
                                continue;
                            // The part before the first '=' must be an eCommand name, and the
                            // argument may itself contain '='. Unknown names and exceptions from
                            // the action are swallowed.
                            action.Invoke((eCommand)Enum.Parse(typeof(eCommand), msg.Substring(0, indexOf)), msg.Substring(indexOf+1));
                        }
                    }
                }
                catch
                {
                }
        }
    }
}
