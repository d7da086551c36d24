/*
 * Abstracts a disposable clock that exposes a tick frequency and a current timestamp, and can wait
 * until a deadline timestamp.
 */
using System;
namespace RenraDex.Game
{
internal interface IFrameClock:System.IDisposable{long Frequency{get;}long Timestamp{get;}void WaitUntil(long deadline);}
}
