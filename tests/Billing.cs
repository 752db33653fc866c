using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MelraVia;
using Xunit;

namespace Tests
{
    public class PaymentTests
    {
        const string Uuid = "4C4C4544-0042-3510-8052-B4C04F4E4D32";

        [Fact]
        public void ReadCodeHashesTheMachineId()
        {
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.ASCII.GetBytes("symetia:payment-id:v1:" + Uuid.ToLowerInvariant()));
            var bits = string.Concat(hash.Select(b => Convert.ToString(b, 2).PadLeft(8, '0')));
            var expected = new string(Enumerable.Range(0, 13).Select(i => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Convert.ToInt32(bits.Substring(5 * i, 5), 2)]).ToArray());
            Assert.Equal(expected, new Payment(() => " " + Uuid + "\n", null, null).ReadCode());
            Assert.Equal(expected, new Payment(() => Uuid.ToLowerInvariant(), null, null).ReadCode());
            foreach (var bad in new[] { null, "", "{" + Uuid + "}", Guid.Empty.ToString(), "ffffffff-ffff-ffff-ffff-ffffffffffff", Uuid.Replace("-", "") + "0000" })
                Assert.Null(new Payment(() => bad, null, null).ReadCode());
            Assert.Null(new Payment(() => throw new COMException(), null, null).ReadCode());
        }

        [Fact]
        public void SendAndCopyMarkPassOnlyWellFormedValues()
        {
            string copied = null, opened = null;
            var payment = new Payment(null, value => copied = value, value => opened = value);
            Assert.True(payment.Send("ABCDEFGHJK234", false));
            Assert.Equal("ABCDEFGHJK234", copied);
            Assert.True(payment.Send("ABCDEFGHJK234", true));
            Assert.Equal(Payment.Site + "#pay=ABCDEFGHJK234", opened);
            Assert.False(payment.Send("ABCDEFGHJK23I", false));
            Assert.False(payment.Send("ABCDEFGHJK23", true));
            Assert.True(payment.CopyMark("0123456789ABCDEF"));
            Assert.Equal("0123456789ABCDEF", copied);
            Assert.False(payment.CopyMark("0123456789abcdef"));
            Assert.False(payment.CopyMark("0123456789ABCDEF\n"));
            var failing = new Payment(null, value => throw new ExternalException(), value => throw new InvalidOperationException());
            Assert.False(failing.Send("ABCDEFGHJK234", false));
            Assert.False(failing.Send("ABCDEFGHJK234", true));
            Assert.False(failing.CopyMark("0123456789ABCDEF"));
        }
    }

    public class InstallationTests
    {
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static Plan Paid(string product = "net") => new Plan
        {
            Product = product, Free = false, Speed = 100, Bytes = 0, Used = 0, Left = 0, Reserved = 0,
            Ends = Now + 86400, Metered = false, Paused = false, Reset = 0, Period = ""
        };

        static Installation Answer(params Plan[] access) => new Installation
        {
            Code = "ABCDEFGHJK234", Mark = "0123456789ABCDEF", Error = "", Checked = Now, Next = Now + 200, Access = access
        };

        [Fact]
        public void ValidateAcceptsAFreshAnswerAndRefusesTheRest()
        {
            var good = Answer(Paid());
            Assert.Same(good, good.Validate("ABCDEFGHJK234", 'R'));
            Assert.True(good.Current);
            foreach (var reason in new[] { "service", "stopped", "untrusted" })
            {
                var passed = new Installation { Error = reason, Code = "ABCDEFGHJK234" }.Validate("ABCDEFGHJK234", 'R');
                Assert.Equal((reason, null), (passed.Error, passed.Code));
            }
            Assert.Equal(Now + 200, new Installation { Error = "rejected", Next = Now + 200 }.Validate("x", 'R').Next);
            Assert.Equal(0, new Installation { Error = "storage", Next = Now + 400 }.Validate("x", 'R').Next);
            Assert.Equal("hardware", new Installation { Error = "hardware" }.Validate("ABCDEFGHJK234", 'R').Error);
            Assert.Equal("conflict", Answer().Validate("ZZZZZZZZZZZZZ", 'R').Error);
            Assert.Equal("conflict", Answer().Validate(null, 'R').Error);
            foreach (var bad in new[]
            {
                new Installation { Code = "ABCDEFGHJK234", Mark = "0123456789ABCDEF", Error = null, Checked = Now, Next = Now + 200, Access = new Plan[0] },
                new Installation { Code = "ABCDEFGHJK234", Mark = "0123456789abcdef", Error = "", Checked = Now, Next = Now + 200, Access = new Plan[0] },
                Answer(Paid(), Paid("bundle"), Paid()),
                Answer(Paid(), Paid()),
                Answer(new Plan { Product = "net" }),
                new Installation { Code = "ABCDEFGHJK234", Mark = "0123456789ABCDEF", Error = "limited", Checked = 0, Next = 0, Access = new[] { Paid() } },
            })
                Assert.Equal("invalid", bad.Validate("ABCDEFGHJK234", 'R').Error);
            var old = Answer(Paid());
            old.Checked = Now - 700;
            Assert.Equal("stale", old.Validate("ABCDEFGHJK234", 'R').Error);
            Assert.Equal("unconfirmed", Answer().Validate("ABCDEFGHJK234", 'F').Error);
            var refreshed = Answer();
            refreshed.Refreshed = true;
            Assert.Same(refreshed, refreshed.Validate("ABCDEFGHJK234", 'F'));
            // An unconfirmed answer (a reported reason) keeps its plans without the clock checks.
            var limited = Answer(Paid());
            limited.Error = "offline";
            limited.Checked = Now - 7000;
            Assert.Same(limited, limited.Validate("ABCDEFGHJK234", 'R'));
            Assert.False(limited.Current);
        }

        [Fact]
        public void ActiveCanWaitAndMessage()
        {
            var free = new Plan { Product = "net", Free = true };
            var net = new Plan { Product = "net", Free = false };
            var bundle = new Plan { Product = "bundle", Free = false };
            Assert.Same(bundle, new Installation { Access = new[] { free, net, bundle } }.Active);
            Assert.Same(net, new Installation { Access = new[] { free, net } }.Active);
            Assert.Null(new Installation().Active);
            Assert.True(Installation.CanWait(new[] { (byte)'R' }));
            Assert.True(Installation.CanWait(new[] { (byte)'S' }));
            Assert.True(Installation.CanWait(new ProfileState().Packet(false)));
            Assert.False(Installation.CanWait(new[] { (byte)'F' }));
            Assert.False(Installation.CanWait(new ProfileState { ID = 5, Revision = 1 }.Packet(true)));
            Assert.StartsWith("Служба ГудСети остановлена", Installation.Failed("stopped").Message);
            Assert.StartsWith("Сверьте метку", Installation.Failed("").Message);
            Assert.StartsWith("Проверка устарела", Installation.Failed("stale").Message);
            Assert.Equal(Installation.Failed(null).Message, Installation.Failed("unknown").Message);
            Assert.StartsWith("Проверьте службу регистрации", Installation.Failed("invalid").Message);
        }
    }

    public class RecoveryTests
    {
        const string Case = "0123456789abcdef0123456789abcdef";

        static Recovery Reply(string state, long expiresIn, string id = Case) => new Recovery
        {
            State = state, Code = "ABCDEFGHJK234", Mark = "0123456789ABCDEF", Error = "", Case = id, Ticket = id,
            Expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresIn
        };

        [Fact]
        public void ValidChecksStateIdsAndExpiry()
        {
            Assert.True(Reply("pending", 24 * 3600).Valid("ABCDEFGHJK234"));
            Assert.False(Reply("pending", 24 * 3600 + 400).Valid("ABCDEFGHJK234"));
            Assert.True(Reply("accepted", 1100).Valid("ABCDEFGHJK234"));
            Assert.False(Reply("reviewed", 1300).Valid("ABCDEFGHJK234"));
            Assert.False(Reply("reviewed", -1).Valid("ABCDEFGHJK234"));
            Assert.False(Reply("pending", 600, "0123").Valid("ABCDEFGHJK234"));
            Assert.True(Reply("completed", 0, "").Valid("ABCDEFGHJK234"));
            Assert.False(Reply("completed", 0).Valid("ABCDEFGHJK234"));
            Assert.False(Reply("lost", 0, "").Valid("ABCDEFGHJK234"));
            Assert.False(Reply("none", 0, "").Valid("ZZZZZZZZZZZZZ"));
            Assert.False(Recovery.Failed("service").Valid("ABCDEFGHJK234"));
            Assert.True(Recovery.Id(Case));
            Assert.False(Recovery.Id(Case.ToUpperInvariant()));
            Assert.False(Recovery.Id(null));
        }

        [Fact]
        public void ReadRefusesBadRequestsWithoutAPipe()
        {
            var owner = Installation.SystemOwner;
            foreach (var request in new[] { ('O', "x"), ('T', Case), ('A', ""), ('C', "zz"), ('X', "") })
            {
                var reply = Recovery.Read("MelraVia.None", owner, request.Item1, request.Item2);
                Assert.True(reply.IsCompleted);
                Assert.Equal("invalid", reply.Result.Error);
            }
        }
    }
}
