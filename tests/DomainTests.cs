/*
 * Exercises the domain types with xUnit: the built-in self-test, how Match.Advance turns due zones
 * into cards, the recorded schedule of a default profile, hotkey parsing and display formatting.
 * Each test builds its own objects. The self-test first points Store.Folder at a folder under the
 * temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZoneHelper.Tests {
    public class SelfTestTests {
        [Fact]
        public void SelfTestPasses() {
            Store.Folder = Path.Combine(Path.GetTempPath(), "ZoneHelper.Tests");
            Assert.StartsWith("PASS: ", SelfTest.Run());
        }
    }

    public class MatchTests {
        /// <summary>
        /// The first zone gets Interval 10 and one note, the callback may change that zone further,
        /// and the match starts at time 0.
        /// </summary>
        static Match Started(Action<Zone> first) {
            var profile = new Profile();
            profile.Zones[0].Interval = 10; profile.Zones[0].Notes.Add("CHECK HG");
            first(profile.Zones[0]);
            var match = new Match(); match.Start(profile, 0);
            return match;
        }

        [Fact]
        public void LateTickMarksTheZoneDeliveredWithoutACard() {
            // Zone 1 is due at 10 and shown from 7 to 12, so a tick at 20 is too late for it.
            var match = Started(zone => { });
            Assert.Empty(match.Advance(20, false));
            Assert.True(match.Delivered[0]);
        }

        [Fact]
        public void ZoneWithOnlyBlankNotesGivesNoCard() {
            var match = Started(zone => zone.Notes = new List<string> { " ", "" });
            // A tick at 8 falls inside the display window, so the missing card can only come from
            // the notes being blank.
            Assert.Empty(match.Advance(8, false));
            Assert.True(match.Delivered[0]);
        }

        [Fact]
        public void LeadLongerThanTheZoneFiresAtTheStart() {
            // The display window would open at 10 − 30 = −20, so the tick at the very start
            // already yields zone 1.
            var match = Started(zone => zone.Lead = 30);
            Assert.Equal(new[] { 0 }, match.Advance(0, false));
        }
    }

    public class ProfileTests {
        [Fact]
        public void RecordedTimingPutsTheFirstZoneAt280Seconds() {
            var profile = new Profile { BusSeconds = StormTiming.BusSeconds, FirstZoneDelay = StormTiming.FirstZoneDelay };
            foreach (var zone in profile.Zones) zone.UseDefaultTiming = true;
            var times = profile.Schedule();
            // Zone 2 follows 150 seconds after zone 1.
            Assert.Equal(280, times[0]);
            Assert.Equal(430, times[1]);
        }
    }

    public class BindingTests {
        [Fact]
        public void ParseRefusesANumberForTheKey() {
            // "1" is the value of Key.Cancel, not the key 1, whose name is D1.
            Assert.Throws<FormatException>(() => Binding.Parse("Ctrl+1"));
        }
    }

    public class DisplayTests {
        [Fact]
        public void FormatSwitchesToHoursPastAnHour() {
            // 3725 s is 1 h 2 min 5 s.
            Assert.Equal("01:02:05", DisplayTime.Format(3725));
        }

        [Fact]
        public void CardRoundsUpAndDropsBlankNotes() {
            // 2.1 s left shows as 3, and a zone already passed, −4 s, shows as 0.
            var card = new CardData(2, 2.1, new[] { "CHECK HG", " ", "" });
            Assert.Equal(3, card.Seconds);
            Assert.Equal(new[] { "CHECK HG" }, card.Notes);
            Assert.Equal(0, new CardData(2, -4, new string[0]).Seconds);
        }
    }
}
