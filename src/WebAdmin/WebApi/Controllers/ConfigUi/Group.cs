/*
 * Named, labelled container whose UIElements hold already-built child elements of mixed types,
 * nested groups included.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    public class Group
    {
        public readonly string Name;
        public readonly Texts Texts;
        public readonly List<object> UIElements;

        public Group(
            string name,
            Texts texts,
            List<object> uiElements)
        {
            Name = name;
            Texts = texts;
            UIElements = uiElements;
        }
    }
}
