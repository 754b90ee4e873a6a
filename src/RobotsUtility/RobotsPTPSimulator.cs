/*
 * Samples the motion of a single joint move between two planes. It builds a two-target Robots
 * program, rejects it by throwing if the program reports errors, and then steps its animation at
 * evenly spaced times. At each step it records the first kinematic group's planes and joints. The
 * returned lists are index-aligned, so entry i is the pose at time i/steps.
 */
using Robots;
using Robots.Commands;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace cyrolor.RobotsUtility
{
    /// <summary>
    /// 2 つの Plane を結んだ 1 本の PTPMove を <c>steps</c> 等分して
    /// 実際に辿る TCP Plane と派生 Plane を取得するユーティリティ。
    /// </summary>
    public static class RobotsPTPSimulator
    {
        public static (List<Plane[]>? planesList, List<double[]>? jointsList)
            Simulate(
                Plane startPlane,
                Plane endPlane,
                RobotSystem robot,
                int steps,
                out List<string> errors,
                out List<string> warnings,
                Tool? tool = null)
        {
            // If no tool is passed, both targets use the library's default tool.
            tool ??= Tool.Default;

            /*── 疑似 SimpleToolpath を作成 ──*/
            var tp = new SimpleToolpath();
            // Both targets use joint motion with no configuration given, so the program contains
            // exactly one move from start to end.
            tp.Add(new CartesianTarget(startPlane, null, Motions.Joint, tool));
            tp.Add(new CartesianTarget(endPlane, null, Motions.Joint, tool));

            var prog = new Program("PTPRobot", robot, new[] { tp });
            // エラー・ワーニングは後で評価するため, out 引数でコピー
            errors = new List<string>(prog.Errors);
            // If any error is reported, the method throws with the errors joined by newlines, so a
            // normal return means the program had none. Warnings never stop it.
            warnings = new List<string>(prog.Warnings);

            // エラーが一つでもあれば例外でも投げる
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join("\n", errors));


            /*── 時間を等分して TCP を列挙 ──*/
            int n = Math.Max(steps, 1);
            // Both lists hold n + 1 poses because both endpoints are sampled. A steps value of 0
            // or below is raised to 1, which gives just the start and end poses.
            var planesList = new List<Plane[]>(n + 1);
            var jointsList = new List<double[]>(n + 1);

            for (int i = 0; i <= n; i++)
            {
                // With steps = 4, t takes the values 0, 0.25, 0.5, 0.75 and 1, which produces five
                // entries.
                double t = i / (double)n;
                prog.Animate(t, movePlanes: true);  // ← SimulationPose を更新

                // MotionState の Plane は内部で再利用されるため、必ずコピーする
                var pose = prog.CurrentSimulationPose;
                // Clone copies the arrays. Because Plane is a struct, the stored planes are values
                // and are not affected when the pose changes on the next Animate call.
                planesList.Add((Plane[])pose.Kinematics[0].Planes.Clone());
                jointsList.Add((double[])pose.Kinematics[0].Joints.Clone());
            }

            // The result never contains null lists, since the method either throws or fills both
            // lists.
            return (planesList, jointsList);
        }

        /// <summary>ワーニングを無視する簡易オーバーロード</summary>
        public static (List<Plane[]>? planesList, List<double[]>? jointsList)
            Simulate(
                Plane startPlane,
                Plane endPlane,
                RobotSystem robot,
                int steps,
                Tool? tool = null)
            => Simulate(startPlane, endPlane, robot, steps, out _, out _, tool);
    }
}
