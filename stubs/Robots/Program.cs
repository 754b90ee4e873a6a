// Stand-in for the Robots library: tools, targets, toolpaths and a program that is simulated by
// interpolating joint values between its targets and placing the arm by forward kinematics.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Robots
{
    public enum Motions { Joint, Linear }

    /// <summary>A tool: its TCP plane in flange coordinates.</summary>
    public class Tool
    {
        public Tool(Plane tcp, string name) { Tcp = tcp; Name = name; }

        /// <summary>No tool: the TCP is the flange.</summary>
        public static Tool Default { get; } = new Tool(Plane.WorldXY, "DefaultTool");

        public Plane Tcp { get; }
        public string Name { get; }
    }

    /// <summary>A TCP plane to reach, and how to move there.</summary>
    public class CartesianTarget
    {
        public CartesianTarget(Plane plane, int? configuration, Motions motion, Tool tool)
        {
            Plane = plane;
            Motion = motion;
            Tool = tool ?? Tool.Default;
        }

        public Plane Plane { get; }
        public Motions Motion { get; }
        public Tool Tool { get; }
    }

    public interface IToolpath
    {
        IEnumerable<CartesianTarget> Targets { get; }
    }

    public class SimpleToolpath : IToolpath
    {
        private readonly List<CartesianTarget> m_targets = new List<CartesianTarget>();

        public IEnumerable<CartesianTarget> Targets => m_targets;
        public void Add(CartesianTarget target) => m_targets.Add(target);
    }

    /// <summary>The state of one arm at a simulated moment.</summary>
    public class KinematicSolution
    {
        /// <summary>Base, the six axes and the TCP, in world coordinates.</summary>
        public Plane[] Planes { get; internal set; }

        /// <summary>A1..A6 in radians.</summary>
        public double[] Joints { get; internal set; }
    }

    public class SimulationPose
    {
        public KinematicSolution[] Kinematics { get; internal set; }
    }

    /// <summary>
    /// Targets in order, each solved to joint values from the robot's rest posture, so a target has
    /// one configuration whatever program or position it stands in. A target out of reach is an error.
    /// </summary>
    public class Program
    {
        private static readonly double[] Rest = { 0, -90, 90, 0, 0, 0 };
        private readonly RobotSystem m_robot;
        private readonly List<double[]> m_joints = new List<double[]>();
        private readonly List<Tool> m_tools = new List<Tool>();

        public Program(string name, RobotSystem robot, IEnumerable<IToolpath> toolpaths)
        {
            Name = name;
            m_robot = robot;
            int index = 0;
            foreach (var target in toolpaths.SelectMany(t => t.Targets))
            {
                // The flange plane that puts the tool's TCP on the target.
                var toFlange = Transform.PlaneToPlane(target.Tool.Tcp, Plane.WorldXY);
                var flange = Plane.WorldXY;
                flange.Transform(toFlange);
                flange.Transform(Transform.PlaneToPlane(Plane.WorldXY, target.Plane));
                var joints = robot.Inverse(flange, Rest);
                if (joints == null) { Errors.Add($"Target {index} is out of reach."); joints = Rest; }
                for (int i = 0; i < 6; i++)
                    if (joints[i] < RobotSystem.MinLimits[i] || joints[i] > RobotSystem.MaxLimits[i])
                        Warnings.Add($"Target {index}: A{i + 1} = {joints[i]:0.0}° is outside its limits.");
                m_joints.Add(joints);
                m_tools.Add(target.Tool);
                index++;
            }
        }

        public string Name { get; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public SimulationPose CurrentSimulationPose { get; private set; }

        /// <summary>
        /// Moves the simulation to t (0..1 over the whole program): joint values between the two
        /// targets around t, linearly; with movePlanes the arm's planes follow them.
        /// </summary>
        public void Animate(double t, bool movePlanes)
        {
            int segments = Math.Max(1, m_joints.Count - 1);
            double s = Math.Max(0, Math.Min(1, t)) * segments;
            int i = Math.Min((int)Math.Floor(s), segments - 1);
            var a = m_joints[Math.Min(i, m_joints.Count - 1)];
            var b = m_joints[Math.Min(i + 1, m_joints.Count - 1)];
            var joints = Enumerable.Range(0, 6).Select(k => a[k] + (b[k] - a[k]) * (s - i)).ToArray();
            var planes = CurrentSimulationPose?.Kinematics[0].Planes;
            if (movePlanes)
            {
                planes = m_robot.Planes(joints);
                // The last plane is the TCP: the flange carrying the segment's tool.
                var tcp = m_tools[i].Tcp;
                tcp.Transform(Transform.PlaneToPlane(Plane.WorldXY, planes[planes.Length - 1]));
                planes[planes.Length - 1] = tcp;
            }
            CurrentSimulationPose = new SimulationPose
            {
                Kinematics = new[] { new KinematicSolution { Planes = planes, Joints = joints.Select(d => d * Math.PI / 180).ToArray() } }
            };
        }
    }
}
