using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FAQs
{
    /// <summary>
    /// One question with its answer. Each starts with an empty paragraph, which the caller
    /// detaches before setting its own blocks; setting adds the blocks to what is shown.
    /// </summary>
    public partial class Faq : UserControl
    {
        public Faq()
        {
            InitializeComponent();
        }

        public string FaqID { get; set; }

        public Block Question
        {
            get { return questionBox.Document.Blocks.FirstBlock; }
            set { questionBox.Document.Blocks.Add(value); }
        }

        public List<Block> Answer
        {
            get { return answerBox.Document.Blocks.ToList(); }
            set { answerBox.Document.Blocks.AddRange(value); }
        }
    }
}
