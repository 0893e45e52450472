/*
 * Drives the smart card layer end to end against a virtual reader, with the test playing the card
 * itself. VirtualCard opens a socket to the reader, answers its length-framed messages on a
 * background thread and records every APDU it receives, so the tests can check what the card
 * manager actually sent. Opening that socket puts the card in the reader and closing it removes
 * it, which the monitor test relies on. VirtualReader initializes the manager and picks the
 * virtual reader from the list. WaitFor polls for the monitor's events, which arrive on another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BraroRio;
using PCSC;
using Xunit;

namespace BrateVan.Tests
{
  /// <summary>
  /// the card side on pcscd's virtual reader (vsmartcard-vpcd): the test plays the card over vpcd's socket
  /// </summary>
  public class SmartCardTests
  {
    /// <summary>
    /// The card sends this ATR for control byte 4, and the relay test expects the reader to report
    /// it as the hex string 3B021450.
    /// </summary>
    static readonly byte[] Atr = { 0x3B, 0x02, 0x14, 0x50 };

    /// <summary>
    /// a card on 127.0.0.1:35963: 2-byte big-endian length, then a control byte (0 off, 1 on, 2 reset, 4 ATR) or an APDU
    /// </summary>
    sealed class VirtualCard : IDisposable
    {
      readonly TcpClient client = new TcpClient();
      readonly Thread thread;
      /// <summary>
      /// This is the answer to instruction byte 0xA4. It is public and mutable so a test can swap
      /// it while the card is serving, as the relay test does to see the new status come back.
      /// </summary>
      public byte[] SelectAnswer = { 0x90, 0x00 };
      /// <summary>
      /// Each APDU is stored as BitConverter's dash-separated hex, for example 00-84-00-00-08. The
      /// serve thread adds to it under a lock on the list itself.
      /// </summary>
      public readonly List<string> Apdus = new List<string>();

      public VirtualCard() {
        // The card is inserted by this synchronous connect, so the constructor returns only once
        // the reader side has accepted the socket.
        client.Connect("127.0.0.1", 35963);
        thread = new Thread(serve);
        // The thread is a background thread, so a serve loop still blocked in Read does not keep
        // the test process alive.
        thread.IsBackground = true;
        thread.Start();
      }

      /// <summary>
      /// Fills the whole buffer, looping because NetworkStream.Read may return fewer bytes than
      /// asked for. It returns false as soon as Read gives 0 or less, that is, when the stream ends
      /// before the buffer is full.
      /// </summary>
      static bool read(NetworkStream stream, byte[] buffer) {
        for (int read = 0; read < buffer.Length; ) {
          int count = stream.Read(buffer, read, buffer.Length - read);
          if (count <= 0) return false;
          read += count;
        }
        return true;
      }

      void serve() {
        try {
          NetworkStream stream = client.GetStream();
          byte[] length = new byte[2];
          while (read(stream, length)) {
            // The length prefix is big-endian: bytes 0x00 0x05 give a 5-byte message.
            byte[] message = new byte[length[0] << 8 | length[1]];
            if (!read(stream, message)) return;
            byte[] answer = null;
            // A one-byte message is a control byte. Only 4 gets an answer (the ATR); the other
            // control bytes are accepted without any reply frame.
            if (message.Length == 1) {
              if (message[0] == 4) answer = Atr;
            } else {
              // APDUs are logged before the answer is chosen, so even those that get the fallback
              // 6D 00 appear in Apdus.
              lock (Apdus) Apdus.Add(BitConverter.ToString(message));
              // The byte at index 1 picks the answer. 0xD6 gets 61 0A, after which the relay test
              // expects the reader side to send 00 C0 00 00 0A, whose last byte is the 0x0A from
              // that answer.
              if (message[1] == 0xA4) answer = SelectAnswer;
              else if (message[1] == 0xB0) answer = new byte[] { 1, 2, 3, 4, 0x90, 0x00 };
              else if (message[1] == 0xD6) answer = new byte[] { 0x61, 0x0A };
              else answer = new byte[] { 0x6D, 0x00 };
            }
            if (answer != null) {
              // The reply uses the same framing: its length as two big-endian bytes, then the
              // bytes.
              stream.Write(new[] { (byte)(answer.Length >> 8), (byte)answer.Length }, 0, 2);
              stream.Write(answer, 0, answer.Length);
            }
          }
        } catch (Exception) {
        }
      }

      public void Dispose() {
        // Closing the socket removes the card; the serve loop then ends on a failed read or an
        // exception it swallows.
        client.Close();
      }
    }

    static SCardmgr VirtualReader() {
      Assert.True(SCardmgr.initialize());
      // First throws if no matching reader is listed, which fails the test before any card call is
      // made.
      return SCardmgr.getReadersList().First(reader => reader.ReaderName.StartsWith("Virtual PCD") && reader.ReaderName.EndsWith("00 00"));
    }

    static bool WaitFor(Func<bool> condition) {
      // Polls at most 100 times, 100 ms apart, about ten seconds in all. It then checks once more,
      // so a condition met during the last sleep still counts.
      for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
      return condition();
    }

    [Fact]
    public void CardManagerRelaysApdusToCard() {
      using (VirtualCard card = new VirtualCard()) {
        // Gives the reader time to see the newly connected card before the manager lists readers.
        Thread.Sleep(500);
        SCardmgr reader = VirtualReader();
        Assert.True(reader.HasCard);
        Assert.NotEqual(0, reader.CardHandle);
        Assert.Equal("3B021450", reader.ATR);

        // With SelectAnswer at 90 00, the test expects GetCardChipSN to return the card's 0xB0
        // answer of four bytes plus 90 00. Once SelectAnswer becomes 6D 00, it expects just that
        // status.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 0x90, 0x00 }, MarkSmith.GetCardChipSN(reader));
        card.SelectAnswer = new byte[] { 0x6D, 0x00 };
        Assert.Equal(new byte[] { 0x6D, 0x00 }, MarkSmith.GetCardChipSN(reader));

        byte[] answer = null;
        int answerLength = 0;
        byte[] challenge = { 0x00, 0x84, 0x00, 0x00, 0x08 };
        // A return of 0 is expected even though the card answers 6D 00; answerLength is set to the
        // length of the returned bytes.
        Assert.Equal(0, MarkSmith.TCardReader_Read(reader, challenge, challenge.Length, ref answer, ref answerLength));
        Assert.Equal(new byte[] { 0x6D, 0x00 }, answer);
        Assert.Equal(2, answerLength);
        Assert.Contains("00-84-00-00-08", card.Apdus);
        // update secure messaging of a T=1 tachograph, on this T=0 card: sent without its Le, then its answer fetched
        byte[] update = { 0x0C, 0xD6, 0x00, 0x00, 0x0A, 0x81, 0x02, 0xAA, 0xBB, 0x8E, 0x04, 0x11, 0x22, 0x33, 0x44, 0x00 };
        Assert.Equal(0, MarkSmith.TCardReader_Read(reader, update, update.Length, ref answer, ref answerLength));
        // The card logs the update as its first 15 bytes, without the final 00.
        Assert.Contains("0C-D6-00-00-0A-81-02-AA-BB-8E-04-11-22-33-44", card.Apdus);
        Assert.Contains("00-C0-00-00-0A", card.Apdus);
        // closeCard resets CardHandle to 0.
        Assert.True(reader.closeCard());
        Assert.Equal(0, reader.CardHandle);
        // closed after an unlock, the card in the reader still answers
        Assert.Equal(new byte[] { 0x6D, 0x00 }, MarkSmith.GetCardChipSN(reader));
      }
    }

    [Fact]
    public void MonitorSeesCardComeAndGo() {
      // The card is not wrapped in a using block because the test disposes it midway to cause the
      // removal event.
      VirtualCard card = new VirtualCard();
      Thread.Sleep(500);
      SCardmgr reader = VirtualReader();
      reader.closeCard();
      List<string> events = new List<string>();
      SCardMonitor monitor = new SCardMonitor(new SCardContext(), SCardScope.System);
      // Handlers run on the monitor's thread, so the list is locked here and in every WaitFor
      // condition that reads it.
      monitor.CardInserted += (sender, e) => { lock (events) events.Add("inserted " + e.ReaderName); };
      monitor.CardRemoved += (sender, e) => { lock (events) events.Add("removed " + e.ReaderName); };
      monitor.Start(new[] { reader.ReaderName });
      // Lets the monitor settle on the reader's present state before the card is pulled, so the
      // pull shows up as a removal.
      Thread.Sleep(500);
      card.Dispose();
      Assert.True(WaitFor(() => { lock (events) return events.Contains("removed " + reader.ReaderName); }));
      // A fresh connection is a new insertion into the same reader. It stays open only while the
      // wait runs.
      using (new VirtualCard())
        Assert.True(WaitFor(() => { lock (events) return events.Contains("inserted " + reader.ReaderName); }));
      monitor.Cancel();
    }
  }
}
