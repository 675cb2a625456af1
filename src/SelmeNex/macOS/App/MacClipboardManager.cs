using AppKit;
using SelmeNex.Domain.Interfaces;
using Rxns;
using System;
using System.Reactive;

namespace SelmeNex.macOS.App
{
    public class MacClipboardManager : IClipboardProvider, IClipboardManager
    {
        public IObservable<Unit> Clean()
        {
            // ClearContents removes every type on the general pasteboard, not only text.
            return Rxn.Create(() => { NSPasteboard.GeneralPasteboard.ClearContents(); });
        }

        public Tuple<string,string> LookupLockingProcess()
        {
            return new Tuple<string, string>("<unknown>", "0");
        }

    }
}
