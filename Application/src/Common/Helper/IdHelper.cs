namespace Application.Common.Helper;

public static class IdHelper
{
   public static decimal GenerateTransactionId(string id, int type, bool isCredit, bool isReverse)
   {
      // The id is built from the hyphen-free id padded to 13 digits, the type padded to 2, 1/2 for
      // credit/debit, 1/0 for reverse, and today as yyyyMMdd. That is 25 digits when nothing
      // overflows its padding.
      return Convert.ToDecimal(id.Replace("-", "").PadLeft(13, '0')
         + type.ToString().PadLeft(2, '0') + (isCredit ? "1" : "2") + (isReverse ? "1" : "0") + DateTime.Now.ToString("yyyyMMdd"));
   }

   public static string GenerateAssetTransactionId(int branchCode, DateTime branchCurrentWorkingDate)
   {
      // Branch codes below 10000 take the branch working date; others use today's date. Both end
      // with the clock time down to milliseconds, all from one reading of the clock.
      var now = DateTime.Now;
      return branchCode < 10000
         ? "6-" + branchCode.ToString().PadLeft(5, '0')
             + "-" + branchCurrentWorkingDate.Year.ToString()
             + branchCurrentWorkingDate.Month.ToString().PadLeft(2, '0') + branchCurrentWorkingDate.Day.ToString().PadLeft(2, '0')
             + "-" + now.ToString("HHmmssfff")
         : "6-" + branchCode.ToString().PadLeft(5, '0')
             + "-" + now.Year.ToString()
             + now.Month.ToString().PadLeft(2, '0') + now.Day.ToString().PadLeft(2, '0')
             + "-" + now.ToString("HHmmssfff");
   }
}
