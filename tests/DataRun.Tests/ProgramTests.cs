/*
 * Checks that jobs are picked by name from the arguments and that an unknown name ends the run
 * with exit code 1.
 */
using Xunit;

namespace DataRun.Tests
{
    public class ProgramTests : JobTest
    {
        [Fact]
        public void RunsJobsByNameAndRefusesAnUnknownName()
        {
            // Only row 1, at ISAPPROVED 2, should turn 1, while row 2 at 0 stays as it was.
            Exec("insert into EL_QUESLIST (ID, ISAPPROVED) values (1, 2), (2, 0)");

            Assert.Equal(0, Run("EL_QuestionApprove").ExitCode);
            Assert.Equal("1", Scalar("select ISAPPROVED from EL_QUESLIST where ID = 1"));
            Assert.Equal("0", Scalar("select ISAPPROVED from EL_QUESLIST where ID = 2"));

            var unknown = Run("EL_Professor", "NoSuchJob");
            Assert.Equal(1, unknown.ExitCode);
            // The output must name the unknown job and list the known ones.
            Assert.Contains("NoSuchJob", unknown.Output);
            Assert.Contains("wx_orderRefundConfirm", unknown.Output);
        }
    }
}
