using System;
using System.IO;

namespace Installer.Tests
{
    // Console input that runs an action (such as putting a file on the server) before it answers.
    internal class AnswerReader : TextReader
    {
        private readonly Action _beforeAnswer;
        private readonly string _answer;

        public AnswerReader(Action beforeAnswer, string answer)
        {
            _beforeAnswer = beforeAnswer;
            _answer = answer;
        }

        public override string ReadLine()
        {
            _beforeAnswer();
            return _answer;
        }
    }
}
