using System.Collections.Generic;
using System.Text;

namespace Codice.Tree
{
    /// <summary>
    /// Node of a parsed source file: a declaration and its ordered children. A container's full
    /// text is its Text, then its children's full text, then its EndText.
    /// </summary>
    public class TreeNode
    {
        public Declaration Declaration { get; private set; }
        public List<TreeNode> Children { get; private set; }

        public bool HasChildren
        {
            get { return Children.Count > 0; }
        }

        public TreeNode(Declaration declaration)
        {
            Declaration = declaration;
            Children = new List<TreeNode>();
        }

        public void SetDeclaration(Declaration declaration)
        {
            Declaration = declaration;
        }

        public TreeNode AddChild(Declaration declaration)
        {
            TreeNode child = new TreeNode(declaration);
            Children.Add(child);
            return child;
        }

        public void AddChild(TreeNode child)
        {
            Children.Add(child);
        }

        /// <summary>
        /// A position past the end appends the child.
        /// </summary>
        public void AddChild(TreeNode child, int position)
        {
            if (position < 0 || position >= Children.Count)
            {
                Children.Add(child);
                return;
            }

            Children.Insert(position, child);
        }

        /// <summary>
        /// Puts the child at exactly that position: when the list is shorter, the positions in
        /// between are held by null children until the nodes meant for them arrive.
        /// </summary>
        public void AddChildCompletingMissingPositionsIfNeeded(TreeNode child, int position)
        {
            while (Children.Count < position)
                Children.Add(null);

            if (position < Children.Count && Children[position] == null)
            {
                Children[position] = child;
                return;
            }

            AddChild(child, position);
        }

        public void AddChildren(IEnumerable<TreeNode> children)
        {
            Children.AddRange(children);
        }

        public void RemoveChild(TreeNode child)
        {
            Children.Remove(child);
        }

        public void ClearChildren()
        {
            Children.Clear();
        }

        public string GetFullText()
        {
            StringBuilder result = new StringBuilder();
            AppendFullText(result);
            return result.ToString();
        }

        void AppendFullText(StringBuilder result)
        {
            ContainerDeclaration container = Declaration as ContainerDeclaration;

            if (container == null)
            {
                result.Append(Declaration.GetText());
                return;
            }

            result.Append(container.Text);

            foreach (TreeNode child in Children)
            {
                if (child == null)
                    continue;

                child.AppendFullText(result);
            }

            result.Append(container.EndText);
        }
    }
}
