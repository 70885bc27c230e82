namespace SOLRENIX.Enums
{
    /// <summary>
    /// The secure prompts a Wayne terminal is switched to in place of the legacy prompt numbers.
    /// The terminal's own numbers are not known here: each stands at the legacy number it replaces.
    /// </summary>
    public enum SecurePromptID
    {
        PromptID_CARDWASH_PURCHASE_OPTIONS = 75,
        PromptID_UNUSED_SECURE_76 = 76,
        PromptID_UNUSED_SECURE_77 = 77,
        PromptID_SYSTEM_TESTING = 78,
        PromptID_WAYNE_PIN_TEST = 79,
        PromptID_KEYPAD_PIN = 44,
        PromptID_PROVIDE_DRIVERS_LICENSE_OR_CREDIT_CARD = 40,
        PromptID_BUSINESS_NUMBER = 60,
        PromptID_PLEASE_WAIT = 80,
        PromptID_PLEASE_WAIT_OR_TYPE_KEYPAD_ID = 58,
        PromptID_USE_CREDIT_TO_CONTINUE = 81,
        PromptID_USE_MONEY_CARD_TO_CONTINUE = 56,
        PromptID_USE_CREDIT_OR_MONEY_TO_CONTINUE = 82,
        PromptID_PLEASE_WAIT_OR_TYPE_KEYPAD_ID_1 = 83,
        PromptID_TAKE_RECEIPT = 57,
        PromptID_TAKE_RECEIPT_TO_CASHIER = 27,
        PromptID_NEED_ASSISTANCE = 68,
        PromptID_PLEASE_REMIND_CASHIER_TO_ARM_PUMP = 45,
        PromptID_TOLL_FRAUD_WARNING = 84,
        PromptID_WASH_CUSTOMER_OPTION = 85,
        PromptID_WAYNE_50_SERIES_PROMPT = 86,
        PromptID_DUAL_IT4_DECLINED = 20,
        PromptID_DUAL_IT2_PROCESSING = 66,
        PromptID_DUAL_IT2_RECEIVING = 59,
        PromptID_PROVIDE_ZIP_CODE = 69,
        PromptID_PROVIDE_POSTAL_CODE = 5,
        PromptID_ENTER_POSTAL_CODE_PRESS_ENTER = 87,
        PromptID_WAIT_OR_ENTER_KEYPAD_ID = 88,
        PromptID_PROVIDE_ATTENDANT_KEYPAD_ID = 65,
        PromptID_ENTER_DRIVERS_LICENSE_PRESS_ENTER = 91,
        PromptID_USE_BUILD_INEXPENSIVE_CAR_WASH = 92
    }
}
