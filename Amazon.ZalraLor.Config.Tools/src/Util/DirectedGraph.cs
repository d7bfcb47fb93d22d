using System.Collections.Generic;
using System.Linq;

namespace Amazon.ZalraLor.Config.Tools.Util
{
    /// <summary>
    /// Directed graph.
    /// </summary>
    /// <typeparam name="T">The node type.</typeparam>
    public class DirectedGraph<T>
    {
        /// <summary>
        /// Both maps always hold the same keys; incomingEdges mirrors outgoingEdges so a node can
        /// be removed without scanning every other node.
        /// </summary>
        private readonly IDictionary<T, HashSet<T>> incomingEdges;
        private readonly IDictionary<T, HashSet<T>> outgoingEdges;

        /// <summary>
        /// Initializes a Directed Graph with optional pre-set nodes.
        /// </summary>
        public DirectedGraph(IEnumerable<T> nodes = null)
        {
            outgoingEdges = new Dictionary<T, HashSet<T>>();
            incomingEdges = new Dictionary<T, HashSet<T>>();

            if (nodes != null)
            {
                foreach (var node in nodes)
                {
                    AddNode(node);
                }
            }
        }

        /// <summary>
        /// The total number of nodes currently in the graph.
        /// </summary>
        public int NodeCount
        {
            get { return outgoingEdges.Count; }
        }

        /// <summary>
        /// Checks whether the directed graph has cycles. 
        /// Implemented by the graph-coloring algorithm.
        /// </summary>
        /// <returns>[true] if there are cycles, [false] otherwise</returns>
        public bool HasCycles()
        {
            // Colors are 0 for not yet visited, 1 for on the current search path and 2 for fully
            // explored.
            var nodes = Nodes();
            var nodeColor = new Dictionary<T, int>();
            foreach (var node in nodes)
                nodeColor[node] = 0;

            foreach (var node in nodes)
                if (nodeColor[node] == 0 && HasCycle(node, nodeColor))
                    return true;
            return false;
        }

        /// <summary>
        /// DFS to check whether a graph node
        /// can reach a node that it has an edge to.
        /// </summary>
        private bool HasCycle(T node, IDictionary<T, int> nodeColor)
        {
            // Recurses once per node along a path, so a very long chain deepens the call stack
            // accordingly.
            nodeColor[node] = 1;
            foreach (var outgoingNode in outgoingEdges[node])
            {
                // Reaching a node still on the path (1) means a back edge, hence a cycle; finished
                // nodes (2) are skipped.
                switch (nodeColor[outgoingNode])
                {
                    case 0:
                        if (HasCycle(outgoingNode, nodeColor))
                            return true;
                        break;
                    case 1:
                        return true;
                }
            }

            nodeColor[node] = 2;
            return false;
        }

        /// <summary>
        /// Returns [true] if the node exists in the graph, [false] otherwise.
        /// </summary>
        public bool NodeExists(T node)
        {
            return outgoingEdges.ContainsKey(node);
        }

        /// <summary>
        /// Returns [true] if the edge exists in the graph, [false] otherwise.
        /// </summary>
        public bool EdgeExists(T src, T dest)
        {
            return NodeExists(src) && outgoingEdges[src].Contains(dest);
        }

        /// <summary>
        /// Adds a node to the graph if it doesn't exist already.
        /// No effect if the node is already existing in the graph.
        /// </summary>
        public void AddNode(T node)
        {
            if (!NodeExists(node))
            {
                outgoingEdges[node] = new HashSet<T>();
                incomingEdges[node] = new HashSet<T>();
            }
        }

        /// <summary>
        /// Removes a node from the graph as well as edges it participates in.
        /// </summary>
        public bool RemoveNode(T node)
        {
            if (NodeExists(node))
            {
                foreach (var n in outgoingEdges[node])
                    // remove n's link from node
                    incomingEdges[n].Remove(node);
                foreach (var n in incomingEdges[node])
                    // remove n's link to node
                    outgoingEdges[n].Remove(node);
                outgoingEdges.Remove(node);
                // Both maps hold the node at this point, so this returns true.
                return incomingEdges.Remove(node);
            }
            return false;
        }

        /// <summary>
        /// Adds the specified edge to the graph.
        /// </summary>
        public void AddEdge(T n1, T n2)
        {
            // A self-loop such as AddEdge(a, a) is stored, and HasCycles reports it.
            AddNode(n1);
            AddNode(n2);
            outgoingEdges[n1].Add(n2);
            incomingEdges[n2].Add(n1);
        }

        /// <summary>
        /// Removes an edge.
        /// </summary>
        public void RemoveEdge(T src, T dest)
        {
            // Throws KeyNotFoundException if either node is absent, unlike AddEdge, which creates
            // missing nodes.
            outgoingEdges[src].Remove(dest);
            incomingEdges[dest].Remove(src);
        }

        /// <summary>
        /// Returns a snapshot of the graph nodes.
        /// </summary>
        public IEnumerable<T> Nodes()
        {
            // Copied so callers can add or remove nodes while iterating.
            return outgoingEdges.Keys.ToArray();
        }

        public bool HasOutGoingEdges(T node)
        {
            // Throws KeyNotFoundException for a node not in the graph.
            return outgoingEdges[node].Any();
        }

        public IEnumerable<T> OutgoingEdges(T node)
        {
            return outgoingEdges[node].ToArray();
        }

        /// <summary>
        /// Returns a set of graph nodes that don't have any outgoing edges.
        /// </summary>
        public IEnumerable<T> NodesWithoutOutgoingEdges()
        {
            // Returns a snapshot array. A node with only incoming edges counts, e.g. after
            // removing B from A→B, A is returned.
            return outgoingEdges.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToArray();
        }
    }
}
