/*
 * Checks how a mediator hands an action to the interfaces built on it. Each AnsweringIntfc gets
 * the mediator only at construction and nothing else adds it, so the test expects construction
 * alone to enlist it. Call counts show which interfaces were asked.
 */
using System.Collections.Generic;
using exnMediatorLib;
using Xunit;

namespace garneVo.Tests
{
    /// <summary>
    /// a host module's interface: answers one action with a fixed object and counts its calls
    /// </summary>
    public class AnsweringIntfc : MediatorIntfc
    {
        private readonly ProjMdtrActions m_Action;
        private readonly object m_Answer;
        public int Calls = 0;

        public AnsweringIntfc(MediatorBase mediator, ProjMdtrActions action, object answer) : base(mediator)
        {
            m_Action = action;
            m_Answer = answer;
        }

        public override object IntfcExec(ProjMdtrActions ActionId, object prms)
        {
            Calls++;
            // Any other action gets null, which Exec treats as no answer.
            return ActionId == m_Action ? m_Answer : null;
        }
    }

    public class MediatorTests
    {
        [Fact]
        public void ExecReturnsTheFirstAnswerAndCallAllAsksEveryInterface()
        {
            MediatorBase m = new MediatorBase();
            AnsweringIntfc silent = new AnsweringIntfc(m, ProjMdtrActions.GetRebarListMain, "rebars");
            AnsweringIntfc first = new AnsweringIntfc(m, ProjMdtrActions.mtrGetMsrmntAnalysis, "first");
            AnsweringIntfc second = new AnsweringIntfc(m, ProjMdtrActions.mtrGetMsrmntAnalysis, "second");

            Assert.Equal("first", m.Exec(ProjMdtrActions.mtrGetMsrmntAnalysis, null, false));
            // Interfaces are asked in construction order. With the last argument false, asking
            // stops at the first non-null answer, so second is never called.
            Assert.Equal(new[] { 1, 1, 0 }, new[] { silent.Calls, first.Calls, second.Calls });

            Assert.Equal("first", m.Exec(ProjMdtrActions.mtrGetMsrmntAnalysis, null, true));
            // With true every interface is asked, yet Exec still returns the first answer.
            Assert.Equal(1, second.Calls);

            m.CloseProject();
            Assert.Null(m.Exec(ProjMdtrActions.GetRebarListMain, null, false));
        }
    }
}
