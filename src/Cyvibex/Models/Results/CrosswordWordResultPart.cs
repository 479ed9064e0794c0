/*
 * Serializable result part pairing a crossword word with its id.
 */
using System;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class CrosswordWordResultPart : TaskResultPart
    {
        public int id;
        public string word;
    }
}
