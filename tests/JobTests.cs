/*
 * Each test drives the plug-in through the host's text commands, then checks the host output and
 * the card entry held by the test service. BoundOrder gives a bound order whose allowance payment
 * is 300, with 20 allowances available.
 */
using Xunit;

namespace Get.Front.CaltaLin.Tests
{
    /// <summary>
    /// One test a job, each through FrontHost's command loop.
    /// </summary>
    public class JobTests : FrontTest
    {
        [Fact]
        public void Start_RegistersPaymentSystemAndButton_AndNotifies()
        {
            // A run of only quit starts and stops the plug-in, so the output holds just the
            // start-up lines.
            var output = Run("quit");

            Assert.Contains("[front] payment system UralCorpit registered", output);
            Assert.Contains("[front] button Корпоративное питание added", output);
            Assert.Contains("[notification] Corpit Plugin: Плагин корпоративного питания успешно запущен.", output);
        }

        [Fact]
        public void Button_BindsGuest_AndPutsAllowanceOnOrder()
        {
            var output = Run(BoundOrder + "\nshow");

            Assert.Contains("Гость успешно привязан к заказу 1. Доступная компенсация: 300; Всего доступных компенсаций: 20", output);
            Assert.Contains("[payment] Корпоративное питание 300 New", output);
        }

        [Fact]
        public void PaymentAdded_AsksServiceAgain_AndSetsMaxSum()
        {
            Start("new\ndish Обед\nbutton 123,45678\ndish Обед");
            // Lowering AMCOM on the stored entry after binding makes the lookup done when the
            // payment is added return 250, and the payment's sum must follow it instead of the
            // typed 1000.
            Allowance["AMCOM"] = 250;

            Front.Execute("add 1000");
            Front.Execute("show");

            Assert.Contains("[payment] Корпоративное питание 250 New", Output);
            Assert.DoesNotContain("1000", Output);
            // Splitting on the request prefix and subtracting one counts the lookups: one at
            // binding and one when the payment is added.
            Assert.Equal(2, Output.Split("Request url - [GET][getTalon24").Length - 1);
        }

        [Fact]
        public void Pay_ChargesServiceOnce_AndMarksOrderCharged()
        {
            var output = Run(BoundOrder + "\npay\nshow");

            Assert.Contains("Списание компенсации по заказу 1 прошло успешно.", output);
            Assert.Contains("[payment] Корпоративное питание 300 Processed", output);
            // The single charge takes Kol from 20 to 19 and Fact from 0 to 1.
            Assert.Equal(19, (int)Allowance["Kol"]);
            Assert.Equal(1, (int)Allowance["Fact"]);
        }

        [Fact]
        public void PaymentDeleted_RefundsChargedOrder_AndUnbindsGuest()
        {
            var output = Run(BoundOrder + "\npay\ndelete\nadd 300");

            Assert.Contains("Возврат компенсации прошел успешно. Гость отвязан от заказа.", output);
            // Adding the payment again after the refund finds no guest, which shows the unbind
            // took place.
            Assert.Contains("Информация о госте не найдена в заказе.", output);
            Assert.Equal(20, (int)Allowance["Kol"]);
            Assert.Equal(0, (int)Allowance["Fact"]);
        }

        [Fact]
        public void OrderReturned_RefundsChargedOrder_AndUnbindsGuest()
        {
            var output = Run(BoundOrder + "\nclose\nreturn");

            Assert.Contains("Возврат компенсации прошел успешно. Гость отвязан от заказа.", output);
            Assert.Contains("[front] order 1 returned", output);
            Assert.Equal(20, (int)Allowance["Kol"]);
        }

        [Fact]
        public void PaymentScreen_WarnsWhenProcessedPaymentExceedsEligibleDishes()
        {
            // Removing one dish after paying leaves less eligible food than the processed 300, and
            // the payment screen reports it.
            var output = Run(BoundOrder + "\npay\nremove Обед\nscreen");

            Assert.Contains("[error] GalmeNex Plugin: В заказе присутствует проведенный платеж 'Корпоративное питание'", output);
        }
    }
}
