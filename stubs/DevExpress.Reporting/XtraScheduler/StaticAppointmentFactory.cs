// Stand-in for DevExpress XtraScheduler (no registry serves it): makes the appointment a recurrence is computed for.
using DevExpress.XtraScheduler;

namespace DevExpress.XtraScheduler.Compatibility;

public static class StaticAppointmentFactory
{
    public static Appointment CreateAppointment(AppointmentType type) => new Appointment();
}
