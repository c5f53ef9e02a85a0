/*
 * Tests the plug-in's refusal and edge rules, grouped by job: bad settings and payment-type setup
 * at start, full logging, card parsing and eligibility at binding, and failed charges and refunds.
 * Each class inherits FrontTest's fresh host and test service. Tests force the failure paths by
 * disposing the service or by changing the stored card entry mid-run.
 */
using Get.Front.CaltaLin.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Get.Front.CaltaLin.Tests
{
    public class StartRuleTests : FrontTest
    {
        [Theory]
        [InlineData("Vid", "1a", "Некорректное значение для Vid в конфигурационном файле.")]
        [InlineData("KassId", "7a", "Некорректное значение для KassId в конфигурационном файле.")]
        [InlineData("Pin", "0000", "Некорректный пин-код.")]
        [InlineData("BaseUrl", "not a url", "Некорректный формат URL в конфигурационном файле.")]
        [InlineData("Categories", null, "Не заполнено поле категорий в конфигурационном файле.")]
        public void BadSetting_IsReported_AndShutsPluginDown(string setting, string value, string message)
        {
            // InlineData can't carry a StringCollection, so the Categories case passes null and an
            // empty collection is put in instead; the cast to object gives both branches of the
            // conditional one type.
            Settings.Default[setting] = setting == "Categories" ? new StringCollection() : (object)value;

            Front.Start();

            Assert.Contains(message, Output);
            Assert.DoesNotContain("успешно запущен", Output);
            // A bad setting must stop the plug-in right after its error, so the stop line is the
            // last output and the host reports it as not running.
            Assert.EndsWith("[front] plug-in stopped", Output.TrimEnd());
            Assert.False(Front.Running);
        }

        [Theory]
        [InlineData("none", "Отсутствует тип оплаты.")]
        [InlineData("two", "Найдено больше одного типа оплаты.")]
        [InlineData("wrong flags", "Тип оплаты настроен некорректно.")]
        public void PaymentTypeCheck_ReportsMissingDoubleOrMisconfiguredType(string mistake, string message)
        {
            // Loads the host's data file and breaks the payment type this test takes to be the
            // second entry, by removing it, duplicating it or setting printCheque.
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json")));
            var types = data["paymentTypes"].AsArray();
            if (mistake == "none")
                types.RemoveAt(1);
            else if (mistake == "two")
                types.Add(types[1].DeepClone());
            else
                types[1]["printCheque"] = true;
            var dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToJsonString());
            var output = new StringWriter();
            // This separate host runs on the temp file, so it is quit here; the base Dispose quits
            // only its own Front.
            var front = new FrontHost.Front(output, dataFile);

            front.Start();
            front.Execute("quit");

            Assert.Contains($"[error] UralCorpit Plugin: {message}", output.ToString());
            File.Delete(dataFile);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FullLog_AddsRequestLinesAndStackTraces_OnlyWhenOn(bool fullLog)
        {
            Settings.Default["FullLog"] = fullLog;
            // Disposing the service before binding makes the lookup fail, so the error path is
            // taken in both cases.
            Talon.Dispose();

            var output = Run("new\nbutton 123,45678");

            Assert.Contains("[popup error] Не удалось добавить гостя в заказ. Проверьте подключение к интернету.", output);
            Assert.Contains("[log error] [ApiClient] - ", output);
            // The popup and the short log line appear either way, while the request URL and the
            // exception type name appear only with FullLog on.
            Assert.Equal(fullLog, output.Contains("Request url - [GET][getTalon24?fcard=123&ncard=45678&Vid=1]"));
            Assert.Equal(fullLog, output.Contains("HttpRequestException"));
        }
    }

    public class BindRuleTests : FrontTest
    {
        [Theory]
        [InlineData("007B00B26E", true, "[notification] GalmeNex Plugin: Гость успешно привязан к заказу 1.")]
        [InlineData("0005003039", true, "[notification] GalmeNex Plugin: Гость успешно привязан к заказу 1.")]
        [InlineData("12", false, "[popup error] Некорректный формат карты. Попробуйте еще раз.")]
        [InlineData("999,99999", false, "[popup error] Не удалось найти или добавить гостя в заказ.")]
        [InlineData("123,11111", false, "[popup error] Нет преференций для оплаты. Гость не будет добавлен к заказу.")]
        public void CardSwipe_IsParsedAndChecked(string track2, bool hexFormat, string message)
        {
            // HexFormat chooses how the track is read: the two hex tracks need it on and the comma
            // cases need it off.
            Settings.Default["HexFormat"] = hexFormat;

            var output = Run($"new\ndish Обед\ndish Обед\nbutton {track2}");

            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData("dish Обед\nremove Обед\ndish Кофе\ndish Хлеб", "Невозможно добавить компенсацию в заказ. У блюд отсутсвуют категориии")]
        [InlineData("dish Обед\ndish Кофе", "меньше суммы компенсации, доступной гостю.")]
        public void Allowance_IsPutOnlyOnEnoughEligibleDishes(string dishes, string message)
        {
            // In the first case the only eligible dish is removed. In the second, one eligible
            // dish sits next to Кофе, so the eligible sum falls below the allowance and no payment
            // may appear.
            var output = Run($"new\n{dishes}\nbutton 123,45678\nshow");

            Assert.Contains(message, output);
            Assert.DoesNotContain("[payment]", output);
        }
    }

    public class PayRuleTests : FrontTest
    {
        [Fact]
        public void RepeatedPay_SendsNothing()
        {
            var output = Run(BoundOrder + "\nadd 1000\nclose\nshow");

            // One setTalon24 line and a single drop of Kol show that closing after the payment was
            // processed sends no second charge.
            Assert.Equal(2, output.Split("Корпоративное питание 300 Processed").Length - 1);
            Assert.Single(output.Split('\n'), l => l.Contains("[GET][setTalon24"));
            Assert.Equal(19, (int)Allowance["Kol"]);
        }

        [Fact]
        public void Pay_IsRefused_WhenServiceAnswersMinusOne()
        {
            Start(BoundOrder);
            // Emptying Kol after binding makes the service refuse the charge, and the plug-in
            // turns the refusal into a cancelled payment.
            Allowance["Kol"] = 0;

            Front.Execute("pay");

            Assert.Contains("[cancelled] Ошибка списания компенсации по заказу 1.", Output);
        }

        [Fact]
        public void Pay_IsRefused_WhenRequestFails()
        {
            Start(BoundOrder);
            // The service is disposed after binding, so the charge request itself fails and the
            // generic payment error is shown.
            Talon.Dispose();

            Front.Execute("pay");

            Assert.Contains("[cancelled] Ошибка оплаты. Обратитесь в техническую поддержку.", Output);
        }

        [Fact]
        public void Pay_RefusesPrepay()
        {
            Start(BoundOrder);
            var order = PluginContext.Operations.GetOrders(false, false).Single();

            // Pay is called directly with a prepay item; Fact staying at 0 shows no charge was
            // sent.
            var ex = Assert.Throws<PaymentActionFailedException>(() => CaltaLinPlugin.PaymentProcessor.Pay(300, order, new Prepay(), Guid.NewGuid(), null, null, PluginContext.Operations, null, null, null));

            Assert.StartsWith("Ошибка оплаты. Нельзя добавить предоплату", ex.Message);
            Assert.Equal(0, (int)Allowance["Fact"]);
        }

        [Fact]
        public void Delete_OfUnchargedPayment_SendsNoRefund_AndKeepsGuest()
        {
            var output = Run(BoundOrder + "\ndelete\nadd 300\nshow");

            // Deleting an uncharged payment sends no request and keeps the guest bound, so adding
            // 300 again succeeds.
            Assert.DoesNotContain("setTalon24", output);
            Assert.DoesNotContain("Гость отвязан", output);
            Assert.Contains("[payment] Корпоративное питание 300 New", output);
        }

        [Fact]
        public void Delete_OfChargedPayment_IsRefused_WhenRefundFails()
        {
            Start(BoundOrder + "\npay");
            // Disposing the service after the charge makes the refund fail; the delete is
            // cancelled and the payment stays processed.
            Talon.Dispose();

            Front.Execute("delete");
            Front.Execute("show");

            Assert.Contains("[cancelled] Ошибка возврата компенсация.", Output);
            Assert.Contains("[payment] Корпоративное питание 300 Processed", Output);
        }

        /// <summary>
        /// A minimal prepay item of the plug-in's own payment type, with status New and the
        /// allowance's sum of 300.
        /// </summary>
        private class Prepay : IPaymentItem
        {
            public IPaymentType Type => CaltaLinPlugin.PaymentType;
            public decimal Sum => 300;
            public PaymentStatus Status => PaymentStatus.New;
            public bool IsPrepay => true;
        }
    }
}
