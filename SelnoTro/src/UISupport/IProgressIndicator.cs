/*
 * Progress display with changeable text and cancelability, exposing a cancellation token; disposed
 * asynchronously.
 */
using System;
using System.Threading;

namespace SelnoTro.UISupport
{
    public interface IProgressIndicator : IAsyncDisposable
    {
        bool Cancelable { get; set; }
        string Text { get; set; }

        CancellationToken CancellationToken { get; }
    }
}
