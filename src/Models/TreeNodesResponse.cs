/*
 * Holds a list of tree nodes with error fields. Each node has a label, id, depth, option value and
 * flags.
 */
using System.Collections.Generic;


namespace Brivenia.Optimizely.Models;

public class TreeNodesResponse 
{
    public List<TreeNode> items { get; set; }
    public int errorCode { get; set; }
    public string errorMessage { get; set; }
    public bool hasError { get; set; }
}

public class TreeNode
{
    public bool hasChildren { get; set; }
    public string label { get; set; }
    public int id { get; set; }
    /// <summary>
    /// Nullable, so a node may carry no parent id.
    /// </summary>
    public int? parentId { get; set; }
    public int depth { get; set; }
    public string optionValue { get; set; }
    public bool showCheck { get; set; }
}
