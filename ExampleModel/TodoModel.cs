using System;
using System.Collections.Generic;
using System.Linq;
using OrigoDB.Core;

namespace ExampleModel
{
    /// <summary>A to-do list: query text reads it as model.Items.</summary>
    [Serializable]
    public class TodoModel : Model
    {
        private readonly List<string> _items = new List<string>();

        public List<string> Items { get { return _items; } }
    }

    /// <summary>Adds Item to the list.</summary>
    [Serializable]
    public class AddItem : Command
    {
        public string Item { get; set; }

        public override object Execute(Model model)
        {
            ((TodoModel) model).Items.Add(Item);
            return ((TodoModel) model).Items.Count;
        }
    }

    /// <summary>The items that contain Text.</summary>
    [Serializable]
    public class FindItems : Query
    {
        public string Text { get; set; }

        public override object Execute(Model model)
        {
            return ((TodoModel) model).Items.Where(i => i.Contains(Text ?? "")).ToArray();
        }
    }
}
