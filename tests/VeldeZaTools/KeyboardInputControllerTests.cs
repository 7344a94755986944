/*
 * Drives the process-wide KeyboardInputController singleton with integer key codes and checks
 * three things: the result commands it raises, the text it ends with, and its pinyin candidates.
 * Each test goes through the Type helper, which resets and configures the shared instance first.
 * It attaches a listener only around the key presses. Because state is shared, tests read the
 * outcome from GetInstance() after Type returns.
 */
using System;
using System.Collections.Generic;
using VeldeZa.Tools;
using Xunit;

namespace DGUS.Tests.VeldeZaTools
{
    public class KeyboardInputControllerTests
    {
        /// <summary>
        /// Command values of the two terminal events, compared against e.Command in the captured
        /// list.
        /// </summary>
        private const int Cancel = (int)KeyboardInputEventArgs.EventType.InputCancelResult;
        private const int Success = (int)KeyboardInputEventArgs.EventType.InputSuccessResult;

        /// <summary>
        /// Runs the keys through the shared controller, set for the given input type and length
        /// limit, and returns the commands of the events raised after Start.
        /// </summary>
        private static List<int> Type(int inputType, int maxLength, string start, params int[] keys)
        {
            var controller = KeyboardInputController.GetInstance();
            var commands = new List<int>();
            EventHandler<KeyboardInputEventArgs> handler = (s, e) => commands.Add(e.Command);
            // Reset clears what the previous test left in the singleton before the new input type
            // and limit are set.
            controller.Reset();
            controller.Input_Type = inputType;
            controller.Len_Text = maxLength;
            controller.EncodeMode = 0;
            controller.Start(start);
            // Attached after Start, so only events caused by the keys are recorded.
            controller.Handlers += handler;
            try
            {
                foreach (int key in keys) controller.InputIntKey(key);
            }
            finally
            {
                // Removed in finally so handlers never pile up on the shared instance, even when a
                // key throws.
                controller.Handlers -= handler;
            }
            return commands;
        }

        [Fact]
        public void EditingKeysThenEnterEndWithSuccessAndTheText()
        {
            // c, backspace, d, left, shift, x, enter.
            List<int> commands = Type(1, 0, "ab", 'c', 0xF2, 'd', 0xF7, 0xF4, 'x', 0xF1);

            // Trace: "ab" plus c gives "abc". Backspace gives "ab", then d gives "abd". Left puts
            // the cursor before d, and shift makes x insert as X, giving "abXd". Enter then ends
            // with success.
            Assert.Equal(Success, commands[commands.Count - 1]);
            Assert.DoesNotContain(Cancel, commands);
            Assert.Equal("abXd", KeyboardInputController.GetInstance().GetString());
            Assert.False(KeyboardInputController.GetInstance().IsStart);
        }

        [Fact]
        public void CancelEndsTheSessionOnce()
        {
            // 0xF0 is the cancel key. The second cancel and the enter come after the session has
            // ended.
            List<int> commands = Type(1, 0, "ab", 'c', 0xF0, 0xF0, 0xF1);

            Assert.Equal(Cancel, commands[commands.Count - 1]);
            // Exactly one Cancel is raised: keys after the first cancel produce no further result
            // events.
            Assert.Single(commands, Cancel);
            Assert.DoesNotContain(Success, commands);
            Assert.False(KeyboardInputController.GetInstance().IsStart);
        }

        [Fact]
        public void PinyinLettersOfferTheCharactersOfTheSyllablesTheyBegin()
        {
            // Same singleton that Type drives, so its state after each Type call can be read here.
            var controller = KeyboardInputController.GetInstance();

            // A partial syllable: "zho" begins zhong and zhou.
            Type(2, 0, "", 'z', 'h', 'o');
            Assert.Equal("zho", controller.GetPinyinString());
            Assert.Equal("中", controller.GetCandidates()[0]);

            // The exact syllable's characters come first: "de" gives 的 before those of deng, dei.
            Type(2, 0, "", 'd', 'e', 0xF8);
            // After 0xF8 the candidate page reads 1. Index 1 on that page is then chosen.
            Assert.Equal(1, controller.GetCandidatePage());
            controller.SelectCandidateAt(1);
            Assert.Equal("的", controller.GetString());
            // Selecting a candidate commits it to the text and leaves pinyin mode.
            Assert.False(controller.IsPinyinMode());
        }

        [Fact]
        public void NumericInputRefusesLettersASecondPointAndTextPastTheLimit()
        {
            // Input type 0, limit 5. Trace: 1 gives "1", and a is refused. The point gives "1.",
            // and 2 gives "1.2". The second point and the minus are refused. 3 gives "1.23", and 4
            // reaches five characters with "1.234", so 5 is refused.
            Type(0, 5, "", '1', 'a', '.', '2', '.', '-', '3', '4', '5');

            Assert.Equal("1.234", KeyboardInputController.GetInstance().GetString());
        }
    }
}
