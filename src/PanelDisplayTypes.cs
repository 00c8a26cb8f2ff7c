/*
 * Declares panel role and health enums and the scene-drawing and health-check interfaces.
 */
namespace SolveRen;

public enum PanelRole { Pfd, Mfd }

public enum HealthStatus { Ok, Warn, Fail, Unknown }

public interface IShowcaseScene
{
    void Draw(Graphics g, RectangleF area, ShowcaseContext ctx);
}

public interface IHealthCheck
{
    HealthResult Run(AppSettings settings);
}
