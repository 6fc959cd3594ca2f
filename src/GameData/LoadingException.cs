/*
 * Carries a loading problem text plus a Data block saying where it came from. That block holds
 * either an entity's name and type or a definition reader's file and path, one 'key: value' line
 * each.
 */
using Sweet_Transit.Entity;
using STVisual.DefReader;
using System;
using System.Text;

namespace Sweet_Transit.GameData
{
    public class LoadingException : Exception
    {
        public string Problem { get; private set; }
        public string Data { get; private set; }
        public LoadingException(EntityBase entity, string problem)
            : this(problem)
        {
            SetData(entity);
        }
        public LoadingException(string problem)
            : base(problem)
        {
            Problem = problem;
        }
        /// <summary>
        /// Problem takes the reader's message here, while the base exception gets no message.
        /// </summary>
        public LoadingException(DefReaderException exception)
        {
            Problem = exception.Message;
            
            StringBuilder builder = new StringBuilder();
            builder.Append($"file: {exception.File}\n");
            builder.Append($"path: {exception.Path}\n");
            Data = builder.ToString();
        }

        private void SetData(EntityBase entity)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append($"name: {entity.name}\n");
            builder.Append($"type: {entity.GetType().Name}\n");
            Data = builder.ToString();
        }
    }
}
