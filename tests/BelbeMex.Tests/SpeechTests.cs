using BelbeMex.Speech;

namespace BelbeMex.Tests;

[Collection("host")]
public class SpeechTests(Host host)
{
    [Fact]
    public void AnEmptyReviewSaysSoAndReadoutsNeverEnterTheBuffer()
    {
        // A second speech object on the same screen reader, so its review buffer starts empty; it
        // is not disposed, since that would unload the screen reader under the running add-on.
        var log = host.SpeechLog;
        var speech = new TolkSpeech(_ => { });
        speech.Initialize(AppContext.BaseDirectory);
        speech.ReviewBuffer(-1);
        Assert.Equal("SPEAK! 还没有可回顾的朗读。", Support.Lines(log)[^1]);
        speech.Speak("第一句");
        speech.Speak("第二句");
        speech.ReviewBuffer(-1);
        speech.ReviewBuffer(-1);
        // Review readouts interrupt and never enter the buffer themselves.
        Assert.Equal("SPEAK! 第一句", Support.Lines(log)[^1]);
    }

    [Fact]
    public void InterruptModesDecideAsTheyAreNamed()
    {
        var rule = new SpeechInterruption();
        var idle = new SpeechInputSample(1, 10, false, false);
        Assert.True(rule.Decide(SpeechInterruptMode.Legacy, true, false, true, false, idle));
        Assert.False(rule.Decide(SpeechInterruptMode.Legacy, true, false, false, false, idle));
        Assert.False(rule.Decide(SpeechInterruptMode.Backend, true, true, true, true, idle));

        // Input mode: a press earns one interruption, spent once and lapsing after 0.7 seconds.
        Assert.False(rule.Decide(SpeechInterruptMode.Input, true, true, false, false, new(2, 11, false, false)));
        rule.Observe(SpeechInterruptMode.Input, new(3, 12, true, true));
        Assert.True(rule.Decide(SpeechInterruptMode.Input, false, false, false, false, new(4, 12.1, false, false)));
        Assert.False(rule.Decide(SpeechInterruptMode.Input, false, false, false, false, new(5, 12.2, false, false)));
        rule.Observe(SpeechInterruptMode.Input, new(6, 13, true, true));
        Assert.False(rule.Decide(SpeechInterruptMode.Input, false, false, false, false, new(7, 13.8, false, false)));
        // Progress always replaces older progress; an unfocused window never interrupts.
        Assert.True(rule.Decide(SpeechInterruptMode.Input, false, false, false, true, new(8, 14, false, false)));
        Assert.False(rule.Decide(SpeechInterruptMode.Input, false, false, false, true, new(9, 14, false, false, false)));
    }
}
